/*
 * Plain holder pairing a path string with its data string.
 */
using UnityEngine;

public class WebMasterData {
	public string path;
	public string data;
}
