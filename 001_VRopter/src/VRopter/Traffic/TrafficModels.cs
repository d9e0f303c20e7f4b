using System.Collections.Generic;
using System.Linq;
using UnityEngine; 
using VRopter2K.MAX;

namespace VRopter.Traffic
{
	// The models a car is drawn as. Cars are the six AUTO models, chosen by a weighted roll and
	// painted in a random palette band; the emergency models are fixed and carry their own paint.
	// Every variant is drawn instanced, up to 511 cars per draw call.
	public class TrafficModels
	{
		// The three emergency models.
		public const string FireTruck = "CARFIRET", PoliceCar = "CARPOLIC", Ambulance = "CARAMBUL";

		// The headlight colour temperature in Kelvin about which a paint's hue swings.
		public const float BaseKelvin = 3200f;
		const float KelvinSpread = 300f;
		
		// Instances per draw call
		const int BatchSize = 511;

		// CarNames[i] is drawn in the proportion (CarRollEnds[i] - CarRollEnds[i-1]) / (sum) of normal cars.
		static readonly string[] CarNames = { "AUTO", "AUTO2", "AUTO3", "AUTO4", "AUTO5", "AUTO6" };
		/// <summary>
		/// These are cumulative upper bounds of a roll in [0,110). For example, a roll of 55 lands
		/// on AUTO3, since 55 &lt; 60. The weights are 10, 40, 10, 10, 20 and 20.
		/// </summary>
		static readonly int[] CarRollEnds = { 10, 50, 60, 70, 90, 110 };

		// Each of the models' body colours' palette base.
		static readonly int[] CarBodyBands = { 128, 80, 160, 128, 48, 80 };

		public class Variant
		{
			public Mesh mesh;
			public Material[] materials;
			public Matrix4x4[] matrices = new Matrix4x4[64];
			public Quaternion modelFix;
			public float halfLength;
			public float halfWidth;
			// The reaching bounds of the body: its filled faces' vertices, not the whole mesh, which
			// also takes in the headlight beams.
			public Bounds body;
			// Where the lamps project from, in model space, and the body's forward direction with
			// the model fix applied: the headlight pool is placed from these.
			public Vector3 headlightLeft, headlightRight, forward;
			public float headlightKelvin = BaseKelvin;
			public int count;
			// The model it is drawn from and its paint band (-1 unpainted), as a saved game keeps them.
			public string name;
			public int paint;
		}

		readonly float tileWorldSize;
		readonly List<Variant> variants = new List<Variant>();
		
		readonly Dictionary<(string, int), int> variantIndex = new Dictionary<(string, int), int>();

		public TrafficModels(float tileWorldSize) 
			=> this.tileWorldSize = tileWorldSize;

		public Variant this[int index] => variants[index];

		public bool HasCars
		{
			get
			{
				foreach (string s in CarNames)
					if (MAX.objectsDict.ContainsKey(s)) return true;
				return false;
			}
		}

		public int RandomCar()
		{
			// A roll on a model that is not loaded tries again, up to eight times in all, and then
			// gives -1.
			for (int attempt = 0; attempt < CarNames.Length + 2; attempt++)
			{
			int roll = UnityEngine.Random.Range(0, CarRollEnds[CarRollEnds.Length - 1]);
			int c = 0; while (roll >= CarRollEnds[c]) c++;
			if (!MAX.objectsDict.ContainsKey(CarNames[c])) continue;
			// The band is a multiple of 16 from 16 to 208. Band 48 is rerolled into the range 64
			// to 128.
			int paintBand = (UnityEngine.Random.Range(0, 13) + 1) * 16;
				                                                     // The paint's PALETTE bands are reserved for traffic lights.
			if (paintBand == 48) paintBand = (UnityEngine.Random.Range(0, 5) + 1) * 16 + 48;
			return GetVariant(CarNames[c], CarBodyBands[c], paintBand);
			}
			return -1;
		}

		// By name and unpainted. -1 if it is not loaded.
		public int Named(string name) =>
			MAX.objectsDict.ContainsKey(name) ? GetVariant(name, -1, -1) : -1;

		// By name in a paint band (-1 unpainted); -1 if it is not loaded.
		public int Painted(string name, int paintBand)
		{
			int car = System.Array.IndexOf(CarNames, name);
			return paintBand < 0 || car < 0 ? Named(name ?? "")
				: MAX.objectsDict.ContainsKey(name) ? GetVariant(name, CarBodyBands[car], paintBand) : -1;
		}

		int GetVariant(string name, int bodyBand, int paintBand)
		{
			// Variants are keyed by name and paint band, so each painted variant is built only
			// once. Unpainted ones use band -1.
			if (variantIndex.TryGetValue((name, paintBand), out int existing)) return existing;
			var source = MAX.objectsDict[name];
			var variant = new Variant
			{
				mesh = source.mesh, materials = (Material[])source.materials.Clone(),
				modelFix = ModelFix(source), name = name, paint = paintBand
			};
			if (paintBand >= 0)
			{
				Repaint(variant.materials, source.mesh.name, bodyBand, paintBand);
				variant.headlightKelvin = KelvinFor(PaletteColor(paintBand + 8));   // the paint, which the defaults never are
			}
			bool[] beams = BeamSubmeshes(source.mesh.name, variant.materials.Length);
			for (var i = 0; i < variant.materials.Length; i++)
				if (beams[i]) variant.materials[i] = null;      // the beams are not drawn with the body
			foreach (Material m in variant.materials)
				if (m != null) m.enableInstancing = true;       // ours, not MAX's shared ones
			variant.body = BodyBounds(source.mesh, beams);
			// This is the body's forward in model space. It is the inverse of the fix that will be
			// applied when the car is placed.
			variant.forward = Quaternion.Inverse(variant.modelFix) * Vector3.forward;   // the body's length, once the model is placed
			Headlights(source, variant.body, variant.forward, out variant.headlightLeft, out variant.headlightRight);
			Vector3 size = variant.modelFix * variant.body.size;
			// Half sizes are given in tiles and floored at 0.02, so a degenerate mesh still has
			// some extent for spacing.
			variant.halfLength = Mathf.Max(0.02f, Mathf.Abs(size.z) * 0.5f / tileWorldSize);
			variant.halfWidth = Mathf.Max(0.02f, Mathf.Abs(size.x) * 0.5f / tileWorldSize);
			int index = variants.Count;
			variants.Add(variant);
			variantIndex[(name, paintBand)] = index;
			return index;
		}

		// The points the lamps project from: the average of the model's non-red light vertices on
		// each side, mirrored across the body's centre where one side has none, and spread across
		// the body front where it has none at all or where the two sit too close together.
		static void Headlights(MAX.MeshAndMaterials source, Bounds body, Vector3 forward,
			out Vector3 left, out Vector3 right)
		{
			Vector3 side = Vector3.Cross(Vector3.up, forward);
			Vector3 poolLeft = Vector3.zero, poolRight = Vector3.zero;
			int countLeft = 0, countRight = 0;
			if (source.lightVertices != null)
				for (int i = 0; i < source.lightVertices.Length; i++)
				{
					Color c = source.lightColors != null && i < source.lightColors.Length
						? source.lightColors[i] : Color.white;
					if (c.r > c.g * 1.5f && c.r > c.b * 1.5f) continue;     // the rear lamp's red
					Vector3 p = source.lightVertices[i];
					if (Vector3.Dot(p - body.center, side) < 0f) { poolLeft += p; countLeft++; }
					else { poolRight += p; countRight++; }
				}
			Vector3 fallback = new Vector3(body.center.x, body.min.y + body.size.y * 0.4f, body.center.z)
				+ Vector3.Scale(forward, body.extents);
			float spread = Mathf.Abs(Vector3.Dot(body.extents, side)) * 0.7f;
			right = countRight > 0 ? poolRight / countRight : Vector3.zero;
			left = countLeft > 0 ? poolLeft / countLeft : Vector3.zero;
			if (countRight == 0 && countLeft == 0) { right = fallback + side * spread; left = fallback - side * spread; }
			else if (countRight == 0) right = Mirror(left, body.center, side);
			else if (countLeft == 0) left = Mirror(right, body.center, side);
			// Lamps closer together than half the spread are pushed out to the full spread about
			// their midpoint.
			if (Mathf.Abs(Vector3.Dot(right - left, side)) < spread * 0.5f)
			{
				Vector3 middle = (left + right) * 0.5f;
				right = middle + side * spread; left = middle - side * spread;
			}
		}

		static Vector3 Mirror(Vector3 p, Vector3 centre, Vector3 side)
			=> p - 2f * Vector3.Dot(p - centre, side) * side;

		// The submeshes that are headlight beams: their section of the mesh name has three fields,
		// the first of them 11. Names that do not parse stay as they are.
		static bool[] BeamSubmeshes(string meshName, int count)
		{
			var beams = new bool[count];
			string[] sections = meshName.Split('|');
			for (int i = 0; i < sections.Length && i < count; i++)
			{
				string[] f = sections[i].Split(',');
				beams[i] = f.Length == 3 && int.TryParse(f[0], out int flag) && flag == 11;
			}
			return beams;
		}

		// The reaching bounds of the body: its filled faces' vertices, not the model bounds, which
		// take in the beams. A mesh without any such vertices keeps the whole mesh bounds.
		static Bounds BodyBounds(Mesh mesh, bool[] beams)
		{
			var vertices = mesh.vertices;
			bool any = false;
			Bounds bounds = default;
			for (int i = 0; i < mesh.subMeshCount; i++)
			{
				if (i < beams.Length && beams[i]) continue;
				foreach (int v in mesh.GetIndices(i))
				{
					if (!any) { bounds = new Bounds(vertices[v], Vector3.zero); any = true; }
					else bounds.Encapsulate(vertices[v]);
				}
			}
			return any ? bounds : mesh.bounds;
		}
		
		static Color PaletteColor(int shade)
		{
			// Shades from 16 to 223 are read 8 entries further along MAX.colors, and others are
			// read as they stand. An index out of range gives grey.
			int e = shade is >= 16 and <= 223
				? shade + 8 : shade;
			return e >= 0 && e < MAX.colors.Length ? MAX.colors[e] : UnityEngine.Color.gray;
		}
		

		// The headlight reflection of a paint: its hue swings it and its colourfulness sets how far,
		// on a 300 K spread around the base.
		static float KelvinFor(Color paint)
		{
			Color.RGBToHSV(paint, out float h, out float s, out float v);
			// The hue moves the value by up to ±300 K, scaled by saturation. Grey paint, with s =
			// 0, stays at 3200 K. A fully saturated hue of 0 gives 2900 K.
			return BaseKelvin - KelvinSpread * Mathf.Cos(2f * Mathf.PI * h) * s;
		}

		// Repaint the body, and only the body: the painted faces are exactly the submeshes whose
		// section reads "15,0,n" for n in [bodyBand, bodyBand+16), an exact key that cannot touch
		// the windows and lights.
		static void Repaint(Material[] materials, string meshName, int bodyBand, int paintBand)
		{
			string[] sections = meshName.Split('|');
			for (int i = 0; i < sections.Length && i < materials.Length; i++)
			{
				string[] f = sections[i].Split(',');
				if (f.Length == 3 && int.TryParse(f[0], out int flag)
				                  && int.TryParse(f[1], out int body) && int.TryParse(f[2], out int group)
				                  && flag == 15 && body == 0 && group >= bodyBand && group < bodyBand + 16)
				{
					// The band offset is kept, so each shade within the body's 16-shade band maps
					// onto the same shade of the paint band.
					int destination = paintBand + (group - bodyBand);
					int e = destination is >= 16 and <= 223 ? destination + 8 : destination;
					if (e >= 0 && e < MAX.colors.Length)
						materials[i] = OBJX.ColorMaterial(MAX.colors[e]);
				}
			}
		}

		// A half turn for a model whose non-red lamps lie on its negative z side, identity otherwise.
		static Quaternion ModelFix(MAX.MeshAndMaterials source)
		{
			float z = 0f; int lights = 0;
			if (source.lightVertices != null)
				for (int i = 0; i < source.lightVertices.Length; i++)
				{
					Color c = source.lightColors != null && i < source.lightColors.Length
						? source.lightColors[i] : Color.white;
					if (c.r > c.g * 1.5f && c.r > c.b * 1.5f) continue;
					z += source.lightVertices[i].z;
					lights++;
				}
			return lights > 0 && z < 0f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
		}

		public void BeginFrame() { foreach (var v in variants) v.count = 0; }

		public void Add(int variant, Matrix4x4 matrix)
		{
			var v = variants[variant];
			// The matrix buffer doubles when it is full and is never shrunk. Counts are reset each
			// frame by BeginFrame.
			if (v.count == v.matrices.Length) System.Array.Resize(ref v.matrices, v.matrices.Length * 2);
			v.matrices[v.count++] = matrix;
		}

		public void Draw(Bounds worldBounds)
		{
			foreach (var v in variants)
			{
				if (v.count == 0) continue;
				for (int i = Mathf.Min(v.mesh.subMeshCount, v.materials.Length) - 1; i >= 0; i--)
				{
					Material mat = v.materials[i];
					if (mat == null) continue;          // beam submeshes are not drawn here
					var rp = new RenderParams(mat) { worldBounds = worldBounds,
						shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, receiveShadows = true };
					// RenderMeshInstanced is called in chunks of 511, with start offsetting into
					// the shared matrix array.
					for (int start = 0; start < v.count; start += BatchSize)
						Graphics.RenderMeshInstanced(rp, v.mesh, i, v.matrices,
							Mathf.Min(BatchSize, v.count - start), start);
				}
			}
		}
	}
}
