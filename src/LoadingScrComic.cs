/*
 * Each time this object is enabled it puts a loading-screen image from the shared client cache on
 * its texture. If the cache is empty, it first fills it from the LoadingScr resources folder.
 */
using UnityEngine;

[RequireComponent(typeof(UITexture))]
public class LoadingScrComic : MonoBehaviour {
	
	public UITexture comic;


	void Awake() {
		if ( comic == null )
		    comic = GetComponent<UITexture>();
	}
	

	void Start () {

	}
	
	void Update () {
		
	}
	
	void OnEnable() {
		
		if ( comic == null )
		    comic = GetComponent<UITexture>();

        // Entries are keyed by resource path, which is LoadingScr/ plus the texture name.
        if (ClientData.instance.loadScrCache.IsEmpty())
        {
            Texture2D[] allLoadScrImg = (Texture2D[])Resources.LoadAll<Texture2D>("LoadingScr");
            for (int i = 0; i < allLoadScrImg.Length; i++)
                ClientData.instance.loadScrCache.AssignEntry("LoadingScr/" + allLoadScrImg[i].name, allLoadScrImg[i]);
        }

		
		Texture2D img = ClientData.instance.loadScrCache.GetCachedImg();
			
		if ( img != null ) {
		    comic.mainTexture = img;
            
		} else {
			Debug.LogError("Loading screen comic not found!");
		}
	}
}
