/*
 * Moves a missile at constant speed along the three points of the iTween path named "myPath",
 * after overwriting them with either a straight route through the midpoint (type 0) or a midpoint
 * raised 2.5 units into an arc (type 1); any other type keeps the stored points.
 */
using UnityEngine;

public class KMove {
	public static void MissileMove(GameObject missile ,int missleRouteType, Vector3 from, Vector3 to ,float speed){
		Vector3[] path = iTweenPath.GetPath("myPath"); 
		if(missleRouteType == 0){
			path[0] = from;
			path[1] = (from+to+new Vector3(0.1f,0,0))/2;
			path[2] = to+new Vector3(0.1f,0,0);
		}else if(missleRouteType == 1){
			path[0] = from;
			path[1] = new Vector3(from.x/2+to.x/2,from.y/2+to.y/2+2.5F,from.z/2+to.z/2);
			path[2] = to+new Vector3(0.1f,0,0);
		}
		iTween.MoveTo(
			missile,
			iTween.Hash(
			"path", path,
			"speed", speed,
			"easetype", "linear"
			)
		);	
	}	
}
