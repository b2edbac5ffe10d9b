/*
 * Plays a flipbook animation from a sprite sheet by scaling the renderer's main texture down to
 * one cell and moving its offset from frame to frame. Awake sets the texture, cell scale and
 * seconds per frame, and disables the component when frameCount is not positive. While Playing,
 * Update adds up elapsed time and steps frames, looping or stopping once frameCount is reached.
 * Play re-enables the component, and Stop returns to frame 0.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
public class TextureAnimator : MonoBehaviour
{
	[SerializeField]
	Renderer animRenderer;

	[SerializeField]
	State state = State.Playing;

    public bool loop = false;
	
	[SerializeField]
	public Texture2D spriteSheet;
	
	[SerializeField]
	int columnCount;
	
	[SerializeField]
	int rowCount;
	
	[SerializeField]
	bool isRowMajor = true;

	[SerializeField]
	float fps = 15f; // frame rate to play in frames per second

	Vector2 scale; // sprite scale
	Vector2 offset; // sprite offset
    public bool ignoreTimeScale = false;
	
	float secPerFrame; // seconds on each frame

	string namePrefix = string.Empty;
	public int frameCount = 0;

	public enum State : int {
		Stopped = 0,
		Playing = 1,
		Paused = 2,
	}

	public float FrameRate {
		get { return fps; }
		set {
			fps = value;
			// Setting the rate restarts the animation at frame 0. A rate of 0 gives an infinite
			// frame time, so frames never advance.
			secPerFrame = 1f/fps;
            currentFrame = 0;
            timer = 0;
		}
	}
	
	/// <summary>
	/// frameCount, currentFrame and the current texture offset are left unchanged.
	/// </summary>
	public void AssignSpriteSheet(Texture2D sheet, int column, int row, bool rowMajor = true)
	{
		spriteSheet = sheet;
		columnCount = column;
		rowCount = row;
		isRowMajor = rowMajor;
		animRenderer.material.mainTexture = spriteSheet;

		scale = new Vector2 (1f/ columnCount, 1f/rowCount);
		animRenderer.material.mainTextureScale = scale;
	}

	public void Play() {
		enabled = true;
		state = State.Playing;
	}

	public void Pause(bool toPause = true) {
		state = toPause ? State.Paused : State.Playing;
	}

	public void TogglePause() {
		if (state == State.Stopped) {
			return;
		}

		state = (state == State.Playing? State.Paused : State.Playing);
	}

	public void Stop() {
		state = State.Stopped;
		currentFrame = 0;
		timer = 0;
	}

	void Awake () {
		if (animRenderer == null) {
			animRenderer = renderer;
		}

		animRenderer.material.mainTexture = spriteSheet;
		scale = new Vector2 (1f/ columnCount, 1f/rowCount);
		animRenderer.material.mainTextureScale = scale;

		secPerFrame = 1f/fps;

		if (frameCount <= 0) {
			enabled = false;
		}
	}
	
	void Start ()
	{
	}

	/// <summary>
	/// UV origin is at the bottom left, so rows are counted down from the top. Row-major example
	/// with 4 columns and 2 rows (scale 0.25, 0.5): index 5 is column 1, row 1, giving x 0.25 and y
	/// 1 - 0.5 - 0.5 = 0.
	/// </summary>
	void CalculateOffset(ref Vector2 result, int index)
	{
		if (isRowMajor) {
			result.x = (index % columnCount) * scale.x;
			result.y = 1- scale.y - (index / columnCount) * scale.y;

		} else {
			result.x = (index / rowCount) * scale.x;
			result.y = 1- scale.y -( index % rowCount) * scale.y;
		}
	}
	
	[HideInInspector]
	public int currentFrame = 0;
	float timer = 0; // time count for frame changes

	// Update is called once per frame
	void Update ()
	{
		if (state != State.Playing) {
			return;
		}

        float delta = ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;

		timer += delta;
		if (timer >= secPerFrame) {

			if (++currentFrame >= frameCount) {
				if (loop) {
					currentFrame = 0;
				} else {
					state = State.Stopped;
					Stop();
					return;
				}
			}
			
			CalculateOffset(ref offset, currentFrame);
			animRenderer.material.SetTextureOffset("_MainTex", offset);
			
			// Subtracting keeps leftover time, but at most one frame advances per Update even when
			// the timer covers several frame lengths.
			timer -= secPerFrame;
		}
	}
}
