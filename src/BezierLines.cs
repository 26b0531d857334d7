using UnityEngine;
using System.Collections.Generic;


public class BezierLines : MonoBehaviour
{
	private const float kInitialNull = -10000f;

	public Color color = Color.white;
	public float width = 0.2f;
	public float curvature = 1f;
	public int numberOfSegments = 20;
	public Material material;
	public float travelStep;

	private LineRenderer lineRenderer;

	// setup required points
	private Vector3 start;
	private Vector3 middle;
	private Vector3 end;

	private List<Vector3> ctrPoint = new List<Vector3>();
	private Vector3 navNode = Vector3.one;
	private bool isCurved = true;


	void Start()
	{
		//bind the line renderer
		lineRenderer = gameObject.GetComponent<LineRenderer>();
		if(null == lineRenderer)
		{
			lineRenderer = gameObject.AddComponent<LineRenderer>();
		}

		lineRenderer.material = material;
	}
	
	public void SetStart( Vector3 s )
	{
		ctrPoint.Clear();
		ctrPoint.Add(s);
		isCurved = true;

		// The x sentinel marks that no previous nav node exists, so the next BuildControlPoints
		// does not add one.
		navNode.x = kInitialNull;
	}		

	public void SetNavNode( Vector3 n, List<Vector3> obstacles )
	{
		BuildControlPoints(n, obstacles);
	}

	void Update ()
	{
			
		if(null == lineRenderer)
		{
			return;
		}

		lineRenderer.SetColors(color, color);
		lineRenderer.SetWidth(width, width);
		
		if (isCurved)
		{
			DrawLine();
		}
		else
		{
			DrawStraightLine();
		}
	}

	public void BuildControlPoint(List<Vector3> data, bool curved = true)
	{
		ctrPoint.Clear();
		isCurved = curved;

		Vector3 tangent = Vector3.zero;

		if (data == null) return;

		if(curved)
		{
			if (data.Count > 2)
			{
				for (int i = 0; i < data.Count; i++)
				{
					//calculate Start Handle
					if (i == 0)
					{
						//straigt on from the node to the first item
						ctrPoint.Add(data[i]);
					}
					else
					{
						// Pushes the handle away from the current point, a tenth of the gap past
						// the previous midpoint.
						ctrPoint.Add(tangent + (tangent - data[i]) * 0.1f);
					}
					//calculate end handle
					ctrPoint.Add(data[i + 1]);

					//calculate Next handle
					if (i + 2 < (data.Count - 1))
					{
						//then get the next tangent
						tangent = (data[i + 1] + data[i + 2]) * 0.5f;
						ctrPoint.Add(tangent);
					}
					else
					{
						//this is the end of the line, add the last Handle
						ctrPoint.Add(data[i + 2]);
						break;
					}
				}
			}
			else if (data.Count == 2)
			{
				ctrPoint.Add(data[0]);

				if (curved)
				{
					// Two points get their midpoint as the middle handle, so the curve draws as a
					// straight line.
					ctrPoint.Add((data[0] + data[1]) * 0.5f);
				}

				ctrPoint.Add(data[1]);
			}
		}else
		{
			for(int i = 0; i < data.Count; i++)
				ctrPoint.Add(data[i]);
		}

	}
	
	

	void BuildControlPoints(Vector3 n, List<Vector3> data)
	{
		Vector3 tangent = Vector3.zero;

		//only previous didn't exist, then add
		if (navNode.x != kInitialNull)
		{
			ctrPoint.Add(navNode);
		}

		// Passing no obstacles throws here, or in the else branch at data[0]; use
		// BezierLinesHelper for that case.
		if (data.Count > 1)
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

					// Alternates the side of the offset: +1 for even i, -1 for odd i, so the path
					// weaves around successive obstacles.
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
			ctrPoint.Add(ObstacleOffset(ctrPoint[ctrPoint.Count - 1], data[0], n, 1));
			ctrPoint.Add(n);
		}

		

		// This point lies a tenth of the last segment past n; the next call adds it as the
		// first control point.
		navNode = n + (n - ctrPoint[ctrPoint.Count - 2]) * 0.1f;
	}

	Vector3 ObstacleOffset(Vector3 back, Vector3 obstacle, Vector3 front, float sign)
	{
		Vector3 np = Vector3.one;

		Vector3 normal;		
		//test offset by getting tangent to line to move it perpendicular, so that it also moves at some angle to obstacle
		
		Vector3 tangent = (front - back).normalized;
		//rotating the Vector2(x,y) by 90 degrees -> Vector2(-y,x).
		normal = new Vector3(-tangent.z, tangent.y, tangent.x);
		
		// Puts the handle curvature units off the obstacle to one side, the side picked by sign.
		np = obstacle + sign * curvature * normal;

		return np;
	}


	void DrawLine()
	{
		Vector3 tmp;
		float t = 0f;
		//number of nodes ctrPoints.Count / 3
		int startNode = (int)(numberOfSegments * travelStep);
		int startLineIndex = (int)travelStep * 3;
		//the number of segments left to calculate
		int nodesToLeft = numberOfSegments * (ctrPoint.Count / 3) - startNode;
		

		if (ctrPoint.Count == 2)
		{
			// With only two control points startLineIndex + 2 is out of range, so this case throws
			// in the loop below.
			nodesToLeft = numberOfSegments;
		}

		if (nodesToLeft < 0)
		{
			return;
		}

		//create lines with number of nodesToLeft
		lineRenderer.SetVertexCount(nodesToLeft);

		int startSegment = startNode % numberOfSegments;
		for (int t_index = 0; t_index < nodesToLeft; t_index++)
		{
			//calculating for curved, 
			if (t_index > 0)
			{
				if (startSegment % numberOfSegments == 0)
				{
					// Moves to the next triple only when a full one follows, so extra points
					// repeat the last curve.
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

			lineRenderer.SetPosition(t_index, tmp);
		}
	}

	void DrawStraightLine()
	{
		lineRenderer.SetVertexCount(ctrPoint.Count);

		for(int i = 0; i < ctrPoint.Count; i++)
		{
			lineRenderer.SetPosition(i,ctrPoint[i]);
		}
	}
}
