using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Renders the wrapped world's neighbouring copies through ghost cameras offset by whole periods,
/// nearest first and up to MaxGhosts, each with its own capture pass, keeping their render
/// settings in step with the main camera.
/// </summary>
[RequireComponent(typeof(Camera))]
[DefaultExecutionOrder(10000)]
public class GhostCameraStack : MonoBehaviour {
	public const int MaxGhosts = 3;

	/// <summary> One ghost camera: its own render, capture and pick passes. </summary>
	public class Ghost {
		public Camera camera;
		public RenderTexture capture;
		public RTHandle captureHandle;
		public GhostCapturePass pass;
		public Vector2Int offset;
		public bool active;
		public int graphicsVersion; // CameraVersion of the copy's last refresh
	}

	public readonly Ghost[] ghosts = new Ghost[MaxGhosts];
	readonly List<GameObject> owned = new List<GameObject>();
	readonly Plane[] frustum = new Plane[6];
	readonly List<(Vector2Int, float)> candidates = new List<(Vector2Int, float)>();
	static readonly Vector2Int[] Neighbours = {
		new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
		new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1),
	};
	const float CopyBottom = -2000, CopyTop = 8000; // the terrain mesh's height slab

	Camera main;
	HDAdditionalCameraData mainData;
	RenderTexture ghostOutput;
	GhostCompositePass composite;

	/// <summary> True while any ghost rendered last frame. </summary>
	public bool AnyActive { get; private set; }

	void Start() {
		main = GetComponent<Camera>();
		mainData = GetComponent<HDAdditionalCameraData>();

		composite = new GhostCompositePass { name = "Ghost Composite", stack = this };
		// Inserted at index 0 so it runs before the ghost composite in the same volume.
		AddPassVolume("Ghost Composite", main, composite).GetComponent<CustomPassVolume>().customPasses.Insert(0, new CloudPixelatePass{ name = "Cloud Pixelate"});
	}

	void OnDestroy() {
		foreach (GameObject o in owned) {
			// Owned objects may already be destroyed during teardown.
			if (o != null) Destroy(o);
		}
		foreach (Ghost ghost in ghosts) ReleaseCapture(ghost);
		if (ghostOutput != null) ghostOutput.Release();
	}

	// A global pass volume injected at BeforePostProcess on one camera only.
	GameObject AddPassVolume(string name, Camera target, CustomPass pass) {
		GameObject holder = new GameObject(name);
		owned.Add(holder);
		CustomPassVolume volume = holder.AddComponent<CustomPassVolume>();
		// Global, so it applies wherever the camera is. targetCamera limits it to that one camera.
		volume.isGlobal = true;
		volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
		volume.targetCamera = target;
		volume.customPasses.Add(pass);
		return holder;
	}

	/// <summary>
	/// The execution order of 10000 puts this after ordinary LateUpdates, so the main camera's
	/// transform is final when copied.
	/// </summary>
	void LateUpdate() {
		WorldWrap wrap = WorldWrap.Instance;
		AnyActive = false;
		if (wrap == null || !wrap.Ready || main == null) {
			SetActiveCount(0);
			return;
		}

		// The neighbouring copies whose extent intersects the frustum within the far plane, nearest first.
		candidates.Clear();
		GeometryUtility.CalculateFrustumPlanes(main, frustum);
		Vector3 eye = main.transform.position;
		foreach (Vector2Int k in Neighbours) {
			float d = CopyDistance(wrap, k, eye);
			// An infinite distance means no box of the copy is in view, so the copy is dropped
			// here.
			if (d < main.farClipPlane) candidates.Add((k, d));
		}

		candidates.Sort((a, b) => a.Item2.CompareTo(b.Item2));
		int count = Mathf.Min(candidates.Count, MaxGhosts);

		// Must run before GetGhost, because AllocateCapture sizes captures from ghostOutput.
		EnsureTargets();
		for (int i = 0; i < count; i++) {
			Ghost ghost = GetGhost(i);
			// Settings are copied only when a ghost becomes active or CameraVersion changes, not
			// every frame.
			if (!ghost.active || ghost.graphicsVersion != GraphicsFeatures.CameraVersion) {
				GraphicsFeatures.Refresh(mainData);
				mainData.CopyTo(ghost.camera.GetComponent<HDAdditionalCameraData>());
				ghost.graphicsVersion = GraphicsFeatures.CameraVersion;
			}
			ghost.offset = candidates[i].Item1;
			ghost.active = true;
			Sync(ghost, wrap);
		}

		SetActiveCount(count);
		AnyActive = count > 0;
	}

	// A copy's distance from the eye: the nearest of its boxes along each axis it steps on,
	// infinite when the frustum sees none of them.
	float CopyDistance(WorldWrap wrap, Vector2Int k, Vector3 eye) {
		float d = float.PositiveInfinity;
		// Diagonal copies test one box per stepped axis, and the nearer visible one counts.
		if (k.x != 0) d = Mathf.Min(d, BoxDistance(wrap, Beyond(wrap, k.x), Span(wrap, k.y), eye));
		if (k.y != 0) d = Mathf.Min(d, BoxDistance(wrap, Span(wrap, k.x), Beyond(wrap, k.y), eye));
		return d;
	}

	/// <summary> A copy's extent along one axis: its own span, or the whole period for an
	/// axis it does not touch. </summary>
	static Vector2 Span(WorldWrap wrap, int k) {
		float half = wrap.Period * 0.5f;
		// With Period 1000: k = 0 gives [-500, 500], k = 1 gives [500, 1500], and k = -1 gives
		// [-1500, -500].
		return k == 0 ? new Vector2(-half, half) : k > 0 ? new Vector2(half, half + wrap.Period) : new Vector2(-half - wrap.Period, -half);
	}

	/// <summary> A copy's extent along its step axis: from the terrain's edge out to one
	/// period beyond the half-period seam. </summary>
	static Vector2 Beyond(WorldWrap wrap, int k) {
		float edge = wrap.Period * 0.5f;
		// With Period 1000 and TerrainExtent 600: k = 1 gives [600, 1500].
		return k > 0 ? new Vector2(wrap.TerrainExtent, edge + wrap.Period) : new Vector2(-edge - wrap.Period, -wrap.TerrainExtent);
	}

	float BoxDistance(WorldWrap wrap, Vector2 xSpan, Vector2 zSpan, Vector3 eye) {
		Vector3 min = new Vector3(wrap.Centre.x + xSpan.x, CopyBottom, wrap.Centre.z + zSpan.x);
		Vector3 max = new Vector3(wrap.Centre.x + xSpan.y, CopyTop, wrap.Centre.z + zSpan.y);
		Bounds box = new Bounds((min + max) * 0.5f, max - min);
		if (!GeometryUtility.TestPlanesAABB(frustum, box)) return float.PositiveInfinity;
		// Horizontal distance only, ignoring height. It is zero when the eye is over the box's
		// footprint.
		float dx = Mathf.Max(min.x - eye.x, 0, eye.x - max.x);
		float dz = Mathf.Max(min.z - eye.z, 0, eye.z - max.z);
		return Mathf.Sqrt(dx * dx + dz * dz);
	}

	void SetActiveCount(int count) {
		for (int i = 0; i < MaxGhosts; i++) {
			Ghost ghost = ghosts[i];
			if (ghost == null) continue;
			// Slots at or past count are switched off. Null slots were never created.
			if (i >= count) ghost.active = false;
			ghost.camera.enabled = ghost.active;
		}
	}

	void Sync(Ghost ghost, WorldWrap wrap) {
		// Moving the camera by minus the offset shows the copy at plus the offset: offset (1, 0)
		// with Period 1000 moves it 1000 units toward -x.
		ghost.camera.transform.SetPositionAndRotation(
			main.transform.position - new Vector3(ghost.offset.x, 0, ghost.offset.y) * wrap.Period,
			main.transform.rotation);
		ghost.camera.fieldOfView = main.fieldOfView;
		ghost.camera.nearClipPlane = main.nearClipPlane;
		ghost.camera.farClipPlane = main.farClipPlane;
		ghost.camera.cullingMask = main.cullingMask;
	}

	Ghost GetGhost(int index) {
		if (ghosts[index] != null) return ghosts[index];

		GameObject go = new GameObject($"Ghost Camera {index}");
		owned.Add(go);
		Camera cam = go.AddComponent<Camera>();
		cam.CopyFrom(main);
		// Left off here. SetActiveCount enables it while the slot is in use.
		cam.enabled = false;
		// One below the main camera's depth, which orders it ahead of the main camera.
		cam.depth = main.depth - 1;
		// All ghosts share this output. Each keeps its own image only through its capture pass.
		cam.targetTexture = ghostOutput;

		HDAdditionalCameraData copyData = go.AddComponent<HDAdditionalCameraData>();
		mainData.CopyTo(copyData);

		var ghost = new Ghost { camera = cam, pass = new GhostCapturePass { name = "Ghost Capture" } };
		ghosts[index] = ghost;
		AllocateCapture(ghost);
		AddPassVolume($"Ghost Capture {index}", cam, ghost.pass);
		return ghost;
	}

	void EnsureTargets() {
		int w = main.pixelWidth, h = main.pixelHeight;
		if (ghostOutput != null && ghostOutput.width == w && ghostOutput.height == h) return;
		// Rebuilt whenever the main camera's pixel size changes, and every capture is reallocated
		// to match.
		if (ghostOutput != null) ghostOutput.Release();

		ghostOutput = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "Ghost Output" };
		ghostOutput.Create();
		foreach (Ghost ghost in ghosts) {
			if (ghost == null) continue;
			ghost.camera.targetTexture = ghostOutput;
			ReleaseCapture(ghost);
			AllocateCapture(ghost);
		}
	}

	void AllocateCapture(Ghost ghost) {
		ghost.capture = new RenderTexture(ghostOutput.width, ghostOutput.height, 0, RenderTextureFormat.ARGBHalf) { name = "Ghost Capture" };
		ghost.capture.Create();
		ghost.captureHandle = RTHandles.Alloc(ghost.capture);
		ghost.pass.destination = ghost.captureHandle;
	}

	static void ReleaseCapture(Ghost ghost) {
		if (ghost == null) return;
		if (ghost.captureHandle != null) RTHandles.Release(ghost.captureHandle);
		if (ghost.capture != null) ghost.capture.Release();
		// Nulling the fields makes a second release do nothing.
		ghost.captureHandle = null;
		ghost.capture = null;
		if (ghost.pass != null) ghost.pass.destination = null;
	}
}

/// <summary>
/// Per-ghost pass: a fullscreen copy of the ghost camera's colour into its capture target.
/// </summary>
public class GhostCapturePass : CustomPass {
	public RTHandle destination;
	Material material;
	static readonly int SourceId = Shader.PropertyToID("_GhostSource");

	protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) {
		material = CoreUtils.CreateEngineMaterial(Shader.Find("Hidden/VRopter/GhostCapture"));
	}

	protected override void Execute(CustomPassContext ctx) {
		// Does nothing while the capture is released or the material is missing.
		if (destination == null || material == null) return;
		ctx.cmd.SetGlobalTexture(SourceId, ctx.cameraColorBuffer);
		CoreUtils.SetRenderTarget(ctx.cmd, destination);
		CoreUtils.DrawFullScreen(ctx.cmd, material, null, 0);
	}

	protected override void Cleanup() {
		CoreUtils.Destroy(material);
	}
}
