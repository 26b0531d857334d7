/*
 * Holds a list of stars. The constructor leaves it null.
 */
using System.Collections.Generic;

public class SpatialCell{ 
	public List<Backend.Galaxy.Star> stars;
	
	public SpatialCell(){

	}
}
