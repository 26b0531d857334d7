using UnityEngine;
using System.Collections.Generic;

public class BezierLinesHelper {

	private const float kInitialNull = -10000f;

	public float curvature = 4;
	public int numberOfSegments = 20;
	
	public float travelStep;

	
	// setup required points
	private Vector3 start;
	private Vector3 middle;
	private Vector3 end;

	private List<Vector3> ctrPoint = new List<Vector3>();
	private List<Vector3> segments = new List<Vector3>();
	private Vector3 navNode = Vector3.one;


	public List<Vector3> Lines { get { return segments; } }

	
	public void SetStartNode( Vector3 s )
	{
		ctrPoint.Clear();
		ctrPoint.Add(s);

		// The sentinel on x tells the next AddNavNode that no previous node handle exists.
		navNode.x = kInitialNull;
	}		

	public void AddNavNode( Vector3 n, List<Vector3> obstacles )
	{
		BuildControlPoints(n, obstacles);
	}
	
	void BuildControlPoints(Vector3 n, List<Vector3> data)
	{
		Vector3 tangent = Vector3.zero;

		//only previous didn't exist, then add
		if (navNode.x != kInitialNull)
		{
			ctrPoint.Add(navNode);
		}

		if (data != null && data.Count > 1)
		{
			for (int i = 0; i < data.Count; i++)
			{
				//calculate Start Handle
				if (i == 0)
				{
					//straigt on from the node to the first item
					
					ctrPoint.Add(ObstacleOffset(ctrPoint[ctrPoint.Count - 1], data[0], data[1], 1));
				}else
				{
					Vector3 skewOutTangent = tangent + (tangent - data[i]) * 0.1f;
					ctrPoint.Add(skewOutTangent);

					float sign = 1 + -2 * (i%2);
					
					//calculate next handle
					if ((i + 1) < (data.Count))
					{
						ctrPoint.Add(ObstacleOffset(skewOutTangent, data[i], data[i + 1], sign));
					}
					else
					{
						ctrPoint.Add(ObstacleOffset(skewOutTangent, data[i], n, sign));
					}
				}
				
				

				
				//calculate Next handle
				if (i + 1 <= (data.Count - 1))
				{
					//then get the next tangent
					tangent = (data[i] + data[i + 1]) * 0.5f;
					ctrPoint.Add(tangent);

				}
				else
				{
					//this is the end of the line, add the last Handle, at the end node
					ctrPoint.Add(n);
					break;
				}
			}
		}
		else
		{
			if(data != null && data.Count == 1)
			{
				ctrPoint.Add(ObstacleOffset(ctrPoint[ctrPoint.Count - 1], data[0], n, 1));
			}else
			{
				//if there are no obstacles, move straight to the node
				ctrPoint.Add( (n + ctrPoint[ctrPoint.Count - 1])*0.5f );
			}

			ctrPoint.Add(n);
		}

		// Continues the last direction 0.1 past n, so the next curve leaves n smoothly.
		navNode = n + ( n - ctrPoint[ctrPoint.Count - 1] ).normalized * 0.1f; 

		// Lines is rebuilt after every nav node added, from all control points so far.
		RebuildLines();
	}

	Vector3 ObstacleOffset(Vector3 back, Vector3 obstacle, Vector3 front, float sign)
	{
		Vector3 np = Vector3.one;

		//test offset by getting tangent to line to move it perpendicular, so that it also moves at some angle to obstacle
		
			Vector3 tangent = (front - back).normalized;
			//rotating the Vector2(x,y) by 90 degrees -> Vector2(-y,x).
			Vector3 normal = new Vector3(-tangent.z, tangent.y, tangent.x);
		
		np = obstacle + sign * curvature * normal;

		return np;
	}


	void RebuildLines()
	{	
		// Returning early on negative counts leaves Lines empty.
		segments.Clear();

		Vector3 tmp;
		float t = 0f;
		//number of nodes ctrPoint.Count / 3
		int startNode = (int)(numberOfSegments * travelStep);
		int startLineIndex = (int)travelStep * 3;
		//the number of segments left to calculate
		int nodesToLeft = numberOfSegments * (ctrPoint.Count / 3) - startNode;
		

		if (ctrPoint.Count == 2)
		{
			nodesToLeft = numberOfSegments;
		}

		if (nodesToLeft < 0)
		{
			return;
		}

		int startSegment = startNode % numberOfSegments;
		for (int t_index = 0; t_index < nodesToLeft; t_index++)
		{
			//calculating for curved, 
			if (t_index > 0)
			{
				if (startSegment % numberOfSegments == 0)
				{
					if ((startLineIndex + 4) < ctrPoint.Count)
						startLineIndex += 3;
					
					startSegment = 0;
				}
			}

			

			start = ctrPoint[startLineIndex];
			middle = ctrPoint[startLineIndex + 1];
			end = ctrPoint[startLineIndex + 2];
			
			
			//Keep t in [0,1] range
			t = startSegment / (numberOfSegments-1f);
			startSegment++;


			t = Mathf.Min(t, 1.0f);

			

			//P = (1-t)^2 * P0 + 2 * (1-t) * t * P1 + t^2 * P2 (Bezier-Formula)
			// P0 is  Start Point
			// P1 is  Middle Point
			//p2 is  End Point
			tmp = Mathf.Pow (1f - t, 2) * start + 2 * (1f - t) * t * middle + t * t * end;

			segments.Add(tmp);
		}
	}
}
