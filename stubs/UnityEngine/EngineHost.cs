// Stand-in for the Unity engine (UnityEngine): EngineHost is the stand-in's driver, the part of Unity that the host program and the
// tests call: it steps the player loop, holds the scene table, and sets the paths, platform and frame step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
	public static class EngineHost
	{
		sealed class Scene
		{
			public int index;
			public string name;
			public Action create;
		}

		sealed class PendingDestroy
		{
			public Object target;
			public float time;
		}

		sealed class PendingLoad
		{
			public Scene scene;
			public bool additive;
			public AsyncOperation operation;
		}

		static List<GameObject> s_objects = new List<GameObject>();
		static List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		static List<PendingDestroy> s_destroys = new List<PendingDestroy>();
		static List<PendingLoad> s_loads = new List<PendingLoad>();
		static readonly List<Scene> s_scenes = new List<Scene>();
		static List<GameObject> s_building;
		static int s_buildDepth;
		static readonly List<WWW> s_requests = new List<WWW>();
		static string s_resourcesRoot;

		/// <summary>Seconds of game time per frame (deterministic).</summary>
		public static float FrameStep = 1f / 30f;

		/// <summary>What Application.platform answers; Android takes the sign-in route through the Android bridge.</summary>
		public static RuntimePlatform Platform = RuntimePlatform.Android;

		/// <summary>Application.persistentDataPath; when empty, a folder under the temp directory.</summary>
		public static string PersistentDataPath;

		/// <summary>Application.dataPath; when empty, the folder holding the resources root.</summary>
		public static string DataPath;

		/// <summary>What Input.mousePosition answers.</summary>
		public static Vector3 MousePosition;

		/// <summary>Keys pressed for the next frame (what Input.GetKeyDown answers); emptied after it.</summary>
		public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

		/// <summary>How deep inspector placeholders are filled (a placeholder's own fields are filled one level less).</summary>
		public static int FillDepth = 3;

		/// <summary>Component types the scene's prefabs hold none of (named by the host): a blank prefab neither adds
		/// one when asked for it nor fills a field of that type with a placeholder.</summary>
		public static readonly HashSet<Type> NotInPrefabs = new HashSet<Type>();

		/// <summary>Longest wait, in real milliseconds, for a WWW request to finish before a frame runs.</summary>
		public static int RequestTimeoutMs = 30000;

		/// <summary>Set by Application.Quit.</summary>
		public static bool QuitRequested;

		/// <summary>Exceptions thrown by scripts during messages and coroutines (each is also logged as an error).</summary>
		public static readonly List<Exception> Exceptions = new List<Exception>();

		/// <summary>Called once a frame after LateUpdate and before the end-of-frame coroutines (tweens and the like).</summary>
		public static event Action OnFrame;

		/// <summary>The folder Resources.Load reads: by default the Resources folder beside Game.csproj, found by walking up.</summary>
		public static string ResourcesRoot
		{
			get
			{
				if (s_resourcesRoot == null) s_resourcesRoot = FindResourcesRoot();
				return s_resourcesRoot;
			}
			set { s_resourcesRoot = value; }
		}

		static string FindResourcesRoot()
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
					if (File.Exists(Path.Combine(d.FullName, "Game.csproj"))) return Path.Combine(d.FullName, "Resources");
			}
			return Path.Combine(Directory.GetCurrentDirectory(), "Resources");
		}

		// ---- the scene table ----

		public static void RegisterScene(int index, string name, Action create)
		{
			s_scenes.RemoveAll(s => s.index == index || s.name == name);
			Scene scene = new Scene();
			scene.index = index;
			scene.name = name;
			scene.create = create;
			s_scenes.Add(scene);
		}

		public static int LoadedLevel { get; private set; } = -1;
		public static string LoadedLevelName { get; private set; } = "";

		internal static int SceneCount
		{
			get
			{
				int max = -1;
				foreach (Scene s in s_scenes) if (s.index > max) max = s.index;
				return max + 1;
			}
		}

		internal static AsyncOperation RequestLoad(string name, int index, bool additive)
		{
			Scene scene = s_scenes.Find(s => name != null ? s.name == name : s.index == index);
			if (scene == null)
			{
				Debug.LogError("Level '" + (name ?? index.ToString()) + "' couldn't be loaded because it has not been added to the build settings.");
				return null;
			}
			PendingLoad load = new PendingLoad();
			load.scene = scene;
			load.additive = additive;
			load.operation = new AsyncOperation();
			s_loads.Add(load);
			return load.operation;
		}

		static void ProcessLoads()
		{
			while (s_loads.Count > 0)
			{
				PendingLoad load = s_loads[0];
				s_loads.RemoveAt(0);
				if (!load.additive)
				{
					foreach (GameObject go in s_objects.ToArray())
						if (!go.m_destroyed && go.m_transform.m_parent == null && !go.m_dontDestroyOnLoad) DestroyNow(go);
					LoadedLevel = load.scene.index;
					LoadedLevelName = load.scene.name;
				}
				Build(load.scene.create);
				load.operation.m_done = true;
			}
		}

		/// <summary>
		/// Creates objects as a scene load does: the objects made by create get their inspector placeholders
		/// (FillReferences on each new root) before any Awake/OnEnable runs; then they wake in creation order.
		/// </summary>
		public static void Build(Action create)
		{
			List<GameObject> created = BeginBuild();
			try
			{
				if (create != null) create();
			}
			catch (Exception e)
			{
				ReportException(e);
			}
			foreach (GameObject go in created.ToArray())
				if (!go.m_destroyed && IsBuildRoot(go, created)) FillReferences(go);
			EndBuild(created);
		}

		static bool IsBuildRoot(GameObject go, List<GameObject> created)
		{
			Transform p = go.m_transform.m_parent;
			return p == null || !created.Contains(p.m_gameObject);
		}

		internal static List<GameObject> BeginBuild()
		{
			if (s_buildDepth++ == 0) s_building = new List<GameObject>();
			return s_building;
		}

		internal static void EndBuild(List<GameObject> created)
		{
			if (--s_buildDepth > 0) return;
			s_building = null;
			foreach (GameObject go in created) go.m_building = false;
			foreach (GameObject go in created)
				if (!go.m_destroyed && IsBuildRoot(go, created)) Lifecycle.Refresh(go);
		}

		/// <summary>Gives every null inspector reference under root a blank placeholder, FillDepth deep.</summary>
		public static void FillReferences(GameObject root)
		{
			foreach (Component c in root.GetComponentsInChildren<Component>(true))
				References.Fill(c, FillDepth);
		}

		// ---- the player loop ----

		public static void Step() { Step(1); }

		public static void Step(int frames)
		{
			for (int i = 0; i < frames; i++) RunFrame();
		}

		/// <summary>Steps frames until cond is true (checked before each frame); false if maxFrames ran out first.</summary>
		public static bool RunUntil(Func<bool> cond, int maxFrames)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (cond()) return true;
				RunFrame();
			}
			return cond();
		}

		static void RunFrame()
		{
			ProcessLoads();
			Time.s_frameCount++;
			Time.s_deltaTime = FrameStep;
			Time.s_time += FrameStep * Time.timeScale;
			WaitForRequests();
			RunStarts();
			ForEachActive("FixedUpdate");
			Coroutines.Run(Coroutines.Phase.Fixed);
			ForEachActive("Update");
			Coroutines.RunInvokes();
			Coroutines.Run(Coroutines.Phase.Normal);
			ForEachActive("LateUpdate");
			if (OnFrame != null)
			{
				try { OnFrame(); }
				catch (Exception e) { ReportException(e); }
			}
			Coroutines.Run(Coroutines.Phase.EndOfFrame);
			KeysDown.Clear();
			ProcessDestroys();
			ProcessLoads();
			s_behaviours.RemoveAll(b => b.m_destroyed);
			s_objects.RemoveAll(g => g.m_destroyed);
		}

		static void RunStarts()
		{
			for (int round = 0; round < 10; round++)
			{
				bool any = false;
				foreach (MonoBehaviour mb in s_behaviours.ToArray())
				{
					if (mb.m_started || !mb.m_awoken || mb.m_destroyed || !mb.m_enabled || !mb.m_gameObject.m_activeState) continue;
					mb.m_started = true;
					any = true;
					System.Collections.IEnumerator routine = Lifecycle.CallMessage(mb, "Start") as System.Collections.IEnumerator;
					if (routine != null && !mb.m_destroyed) Coroutines.Start(mb, routine, null);
				}
				if (!any) return;
			}
		}

		static void ForEachActive(string message)
		{
			foreach (MonoBehaviour mb in s_behaviours.ToArray())
			{
				if (!mb.m_started || mb.m_destroyed || !mb.m_enabled || !mb.m_gameObject.m_activeState) continue;
				Lifecycle.CallMessage(mb, message);
			}
		}

		static void WaitForRequests()
		{
			WWW[] pending;
			lock (s_requests)
			{
				pending = s_requests.ToArray();
				s_requests.Clear();
			}
			foreach (WWW w in pending) w.Wait(RequestTimeoutMs);
		}

		internal static void TrackRequest(WWW w)
		{
			lock (s_requests) s_requests.Add(w);
		}

		// ---- objects ----

		internal static void Register(GameObject go)
		{
			s_objects.Add(go);
			if (s_building != null)
			{
				go.m_building = true;
				s_building.Add(go);
			}
		}

		internal static void RegisterBehaviour(MonoBehaviour mb) { s_behaviours.Add(mb); }

		internal static IEnumerable<GameObject> LiveObjects()
		{
			foreach (GameObject go in s_objects.ToArray())
				if (!go.m_destroyed) yield return go;
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			PendingDestroy d = new PendingDestroy();
			d.target = obj;
			d.time = Time.s_time + delay;
			if (delay <= 0f) obj.m_destroyPending = true;
			s_destroys.Add(d);
		}

		static void ProcessDestroys()
		{
			for (int round = 0; round < 10; round++)
			{
				List<PendingDestroy> due = s_destroys.FindAll(d => d.time <= Time.s_time + 1E-05f);
				if (due.Count == 0) return;
				s_destroys.RemoveAll(d => due.Contains(d));
				foreach (PendingDestroy d in due)
					if (!d.target.m_destroyed) DestroyNow(d.target);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.m_destroyed) return;
			GameObject go = obj as GameObject;
			if (go != null) { DestroyGameObject(go); return; }
			Component c = obj as Component;
			if (c == null) { obj.m_destroyed = true; return; }
			if (c is Transform)
			{
				Debug.LogError("Destroying the transform component is not allowed.");
				return;
			}
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				Lifecycle.Deactivate(mb);
				Coroutines.StopAll(mb);
				if (mb.m_awoken) Lifecycle.CallMessage(mb, "OnDestroy");
			}
			if (c.m_gameObject != null) c.m_gameObject.m_components.Remove(c);
			c.m_destroyed = true;
		}

		static void DestroyGameObject(GameObject go)
		{
			if (go.m_dying || go.m_destroyed) return;
			go.m_dying = true;
			Lifecycle.Refresh(go);
			DestroySubtree(go);
			Transform parent = go.m_transform.m_parent;
			if (parent != null) parent.m_children.Remove(go.m_transform);
			go.m_transform.m_parent = null;
		}

		static void DestroySubtree(GameObject go)
		{
			go.m_dying = true;
			foreach (Transform child in go.m_transform.m_children.ToArray()) DestroySubtree(child.m_gameObject);
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null)
				{
					Coroutines.StopAll(mb);
					if (mb.m_awoken && !mb.m_destroyed) Lifecycle.CallMessage(mb, "OnDestroy");
				}
				c.m_destroyed = true;
			}
			go.m_destroyed = true;
		}

		internal static void ReportException(Exception e)
		{
			Exceptions.Add(e);
			Debug.Write(LogType.Exception, e.ToString());
		}

		/// <summary>Destroys every object and clears the loop's state (time, pending work, caches), so a test starts clean.</summary>
		public static void Reset()
		{
			foreach (GameObject go in s_objects.ToArray())
				if (!go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
			s_objects = new List<GameObject>();
			s_behaviours = new List<MonoBehaviour>();
			s_destroys = new List<PendingDestroy>();
			s_loads = new List<PendingLoad>();
			s_building = null;
			s_buildDepth = 0;
			lock (s_requests) s_requests.Clear();
			Coroutines.Reset();
			KeysDown.Clear();
			NotInPrefabs.Clear();
			Resources.ClearCache();
			Random.seed = 0;
			Time.s_time = 0f;
			Time.s_deltaTime = 0f;
			Time.timeScale = 1f;
			Time.s_frameCount = 0;
			LoadedLevel = -1;
			LoadedLevelName = "";
			QuitRequested = false;
			Exceptions.Clear();
		}
	}
}
