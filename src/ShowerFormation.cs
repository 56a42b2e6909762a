using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaaraMod
{
	/// Shukaku's sand made frightening: ONE mesh around him.  A spiky aurora coat — wide-flung fronds and a tattered
	/// hem, all rooted in the surface — that GROWS up out of the gourd, RESTS on his shoulder while he holds and
	/// FOLLOWS him.  It never dissolves because an effect wore off: it rests on his shoulders and starts receding into
	/// the gourd 1.5s after his last cast.
	public sealed class ShowerFormation : MonoBehaviour
	{
		public static int Formed, Dissolved; // test-proof counters
		public static float Persist = 1.5f, GrowT = 0.15f, ShrinkT = 0.38f;
		public static float R = 0.27f, Side = 0.58f, Up = 0.08f, Back = 0.05f; // rests packed on his shoulders
		CharacterBody body; CharVisual cv;
		Transform root;
		Mesh mesh, band; MeshRenderer mr, br;
		MaterialPropertyBlock mpb; static readonly int fadeId = Shader.PropertyToID("_Fade");
		Vector3[] dirs, v, bv;
		Vector2[] uv, buv;
		bool active; float born = -99, lastCast = -99, dissolveAt = -1f, scale;
		float pulseT = -9f, chargeT = -9f, redistUntil = -9f; // volley spike / cast-start gather / gap-fill after a volley
		public static float CompressT = 0.16f, PushOut = 0.14f, RedistT = 0.28f; // the volley: a spike out along his aim
		Quaternion rot = Quaternion.identity;
		Vector3 pos;
		const int LA = 20, LO = 34, BS = 28; // latitudes, longitudes, band segments
		public static ShowerFormation For(CharacterBody b)
		{
			if (!b) return null;
			var f = b.GetComponent<ShowerFormation>();
			// body is set only when the component is added here. One added any other way has no
			// body, so Cast returns at once.
			if (!f) { f = b.gameObject.AddComponent<ShowerFormation>(); f.body = b; }
			return f;
		}
		public bool Active => active;

		/// His shoulders: high on the grounded shoulder (slightly right of the gourd), packed in until it could not
		/// touch his head — a gentle lift off the shoulder, not a fog bank.
		Vector3 Anchor()
		{
			if (!cv) cv = CharVisual.Find(body);
			var aim = Aim.Flat(body.inputBank ? body.inputBank.aimDirection : body.transform.forward);
			var right = Vector3.Cross(Vector3.up, aim);
			var shoulder = cv ? cv.Bone("r upperarm") : null; var head = cv ? cv.Bone("head") : null;
			var p = (shoulder ? shoulder.position : body.corePosition + Vector3.up * 0.45f) + right * Side + Vector3.up * Up - aim * Back;
			// Keeps the coat at least 0.62 from the head. If p sits on the head, the push goes
			// along right because there is no direction to normalise.
			if (head) { var toHead = p - head.position; if (toHead.magnitude < 0.62f) p = head.position + (toHead.sqrMagnitude > 1e-4f ? toHead.normalized : right) * 0.62f; }
			return p;
		}
		/// <summary>
		/// Falls back to Anchor only until the first Cast builds root. After dissolving, it reports
		/// the hidden root's last position.
		/// </summary>
		public Vector3 Mouth => root ? root.position + rot * Vector3.forward * R * scale * 0.55f : Anchor(); // staff-nudge root

		/// A cast while it lives extends its life; otherwise he calls it and it rises out of the gourd.
		public void Cast()
		{
			if (!body) return;
			lastCast = Time.time; chargeT = Time.time; // every cast gathers into him, then back out to the target emitter
			if (!root) Build();
			if (!active)
			{
				active = true; born = Time.time; dissolveAt = -1f; scale = 0f; Formed++;
				Combat.Trace?.Invoke("FORMATION form t=" + Time.time.ToString("0.000"));
				if (!cv) cv = CharVisual.Find(body);
				var gm = cv ? cv.GourdMouth : null; // it rises OUT OF THE SAND from the thrown gourd
				if (gm) SandTube.Make(SandTube.Arc(() => gm ? gm.position : body.corePosition, Anchor, 0.35f), GrowT, 0.09f, 0f, 0.7f, 0.02f, 0.1f);
			}
			else
			{
				if (dissolveAt >= 0f) Combat.Trace?.Invoke("FORMATION reclaimed t=" + Time.time.ToString("0.000")); else Combat.Trace?.Invoke("FORMATION refresh t=" + Time.time.ToString("0.000"));
				// Clearing dissolveAt cancels the shrink. born is left alone, so grow stays at 1
				// and a reclaimed coat does not rise from the gourd again.
				dissolveAt = -1f; // reclaimed mid-dissolve
			}
		}

		/// A volley fired: the whole layer takes a sharp spike along his aim and then relaxes.
		public void Volley()
		{
			pulseT = Time.time; redistUntil = Time.time + RedistT; // RedistT: the layer REORGANISES as smooth sand, never snaps
			for (int i = 0; i < 8; i++) Grains.Emit(Mouth + Random.insideUnitSphere * 0.12f, rot * Vector3.forward * Random.Range(4f, 8f) + Random.insideUnitSphere * 1.5f);
		}

		void Build()
		{
			root = new GameObject("GaaraShowerFormation").transform;
			mesh = new Mesh { name = "GaaraShowerMass" }; mesh.MarkDynamic();
			dirs = new Vector3[(LA + 1) * (LO + 1)]; v = new Vector3[dirs.Length]; uv = new Vector2[dirs.Length];
			var tris = new List<int>();
			for (int a = 0; a <= LA; a++)
				for (int lo = 0; lo <= LO; lo++)
				{
					float th = Mathf.PI * a / LA, ph = 2f * Mathf.PI * lo / LO;
					dirs[a * (LO + 1) + lo] = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Sin(th) * Mathf.Sin(ph), Mathf.Cos(th));
				}
			for (int a = 0; a < LA; a++)
				for (int lo = 0; lo < LO; lo++)
				{
					// Rows are LO+1 wide: longitude 0 and LO share a direction, so the seam has
					// its own UV column. That gives 21×35 = 735 vertices and 1360 triangles.
					int i = a * (LO + 1) + lo, j = i + LO + 1;
					tris.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
				}
			// Vertices are all zero here; LateUpdate shapes them every frame before the object is
			// shown.
			mesh.vertices = v; mesh.SetTriangles(tris, 0);
			root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			mr = root.gameObject.AddComponent<MeshRenderer>();
			mr.sharedMaterial = SandPalette.FlowSand; mr.shadowCastingMode = ShadowCastingMode.Off;
			mpb = new MaterialPropertyBlock();
			root.gameObject.SetActive(false);
		}

		/// After the body has moved this frame.
		void LateUpdate()
		{
			// A dead or missing body hides the coat immediately, with no recede tube and no
			// Dissolved count.
			if (!body || !body.healthComponent || !body.healthComponent.alive) { if (root) root.gameObject.SetActive(false); active = false; return; }
			if (!active || !root) return;
			float now = Time.time;
			// The dissolveAt < 0 test makes this fire once per formation, Persist seconds after
			// the last Cast.
			if (dissolveAt < 0f && now - lastCast > Persist)
			{
				dissolveAt = now;
				Combat.Trace?.Invoke("FORMATION dissolve t=" + now.ToString("0.000") + " sinceLastCast=" + (now - lastCast).ToString("0.000"));
				var gm = cv ? cv.GourdMouth : null; // it recedes back into the gourd
				// from is copied now, so the receding tube starts where the coat was when
				// dissolving began, not where it drifts afterwards.
				if (gm) { var from = pos; SandTube.Make(SandTube.Arc(() => from, () => gm ? gm.position : body.corePosition, 0.3f), ShrinkT * 0.8f, 0.1f, 0f, 0.6f, 0.02f, 0.14f); }
			}
			// Ease-out: grow = 1-(1-x)², so halfway through GrowT it is already 0.75.
			float grow = Mathf.Clamp01((now - born) / GrowT); grow = 1f - (1f - grow) * (1f - grow); // ease-out rise
			float shrink = dissolveAt >= 0f ? Mathf.Clamp01((now - dissolveAt) / ShrinkT) : 0f;
			// Returns before Dissolved can be counted twice, because active is false on the next
			// frame.
			if (shrink >= 1f) { active = false; root.gameObject.SetActive(false); Dissolved++; Combat.Trace?.Invoke("FORMATION gone t=" + now.ToString("0.000")); return; }
			// Shrink is squared so the fade starts gently: at shrink 0.5 with grow 1, scale is
			// 0.75.
			scale = grow * (1f - shrink * shrink);
			root.gameObject.SetActive(true);

			var anchor = Anchor();
			var gourd = cv ? cv.GourdMouth : null;
			if (dissolveAt >= 0f && gourd) anchor = Vector3.Lerp(anchor, gourd.position, shrink * shrink);
			if (grow < 1f) pos = gourd ? Vector3.Lerp(gourd.position, anchor, grow) : anchor; // while growing, the rise STARTS from the gourd he threw
			else pos = Vector3.Lerp(pos, anchor, 1f - Mathf.Exp(-Time.deltaTime * 18f)); // it RESTS on him, following at a beat behind
			var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
			rot = Quaternion.Slerp(rot, Quaternion.LookRotation(aim), 1f - Mathf.Exp(-Time.deltaTime * 14f));

			float sinceP = now - pulseT, tt = now * 1.6f;
			// Cast stamps chargeT and Volley stamps pulseT, so this holds from a cast until the
			// next volley. If both land in the same frame, the times are equal and it reads as not
			// charging.
			bool charging = chargeT > pulseT; // the gather: inward squeeze while the cast is in flight, back out as the volley fires
			// While charging, the squeeze ramps from 0 to 1 over CompressT (0.16s) and SmoothStep
			// clamps it there. After a volley, whatever squeeze was reached decays with
			// exp(-14·sinceP), falling to about 25% after 0.1s.
			float comp = charging ? Mathf.SmoothStep(0f, 1f, (now - chargeT) / CompressT) : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pulseT - chargeT) / CompressT)) * Mathf.Exp(-sinceP * 14f);
			// ANIMATED like Shukaku's trunk — windup → strike → settle, never a single-frame snap
			float push = charging || sinceP > 0.6f ? 0f : sinceP < 0.05f ? Mathf.Sin(sinceP / 0.05f * Mathf.PI * 0.5f)
				: Mathf.Exp(-(sinceP - 0.05f) * 9f) * Mathf.Cos((sinceP - 0.05f) * 16f); // out / settle (<0) / relax
			var along = rot * Vector3.forward;
			// The offset moves along aim, outward by push and inward by the squeeze. The 0.2 floor
			// keeps it visible while scale is still tiny.
			root.SetPositionAndRotation(pos + along * (PushOut * push - 0.07f * comp) * Mathf.Max(0.2f, scale), rot);
			// The floor avoids a zero scale while the coat is hidden or just forming.
			root.localScale = Vector3.one * Mathf.Max(0.001f, scale);
			// Only the outward part of push drives the spike and hem lift; the negative settle
			// lobe feeds rayOut below instead.
			float recoil = Mathf.Max(0f, push);

			// Never STATIC: the noise scrolls around the body every frame, so the fronds CRAWL like flowing sand rather
			// than holding one silhouette; "the sand fills in" after each volley.
			if (now < redistUntil && Random.value < 0.85f)
				for (int i = 0; i < 3; i++) // inside the SHEET (never at his centre)
				{
					float th = Random.value * 6.2832f; var lat = new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0);
					Grains.Emit(pos + rot * (lat * R * scale * 0.9f - Vector3.forward * R * scale * 0.8f), rot * (Vector3.forward * Random.Range(2.5f, 4.5f) + lat * 0.8f), Random.Range(0.06f, 0.13f), 0.25f);
				}

			for (int i = 0; i < dirs.Length; i++)
			{
				var d = dirs[i];
				float lon = Mathf.Atan2(d.y, d.x);
				float broad = 1f // SPIKY aurora shape: broad-band FBM over a baseline the fractal keeps climbing out of
					+ 0.24f * (Mathf.PerlinNoise(lon * 1.1f + tt * 0.8f, d.z * 1.8f + tt * 0.5f) - 0.5f) * 2f
					+ 0.06f * (Mathf.PerlinNoise(lon * 2.6f - tt * 1.4f, d.z * 3.0f) - 0.5f) * 2f
					+ 0.012f * (Mathf.PerlinNoise(lon * 7f + tt * 2f, d.z * 8f) - 0.5f) * 2f // fine detail rides the fronds
					+ 0.028f * Mathf.Sin(d.z * 7f - tt * 2.2f + lon * 2f); // ripple round the coat
				// Weight is 0 for d.z ≤ 0.35 and reaches 1 at d.z = 1.
				float pole = Mathf.SmoothStep(0f, 1f, (d.z - 0.35f) / 0.65f); // the HEM rays: a short wavelength + the lower half
				float hem = Mathf.Sin(lon * 2f + d.z * 3f - tt * 1.8f) * 0.06f; // travels down along the frond lengths
				float rayOut = Mathf.Min(0f, push); // the settle swell bulges the sheet out, RADIALLY
				// A full squeeze narrows x and y by 13% and z by 22%; a negative rayOut widens
				// them instead.
				var p = new Vector3(d.x * (1.02f + hem) * (1f - 0.13f * comp - 0.14f * rayOut),
									d.y * (0.98f - hem) * (1f - 0.13f * comp - 0.14f * rayOut),
									d.z * (1f - 0.22f * comp + 0.28f * rayOut)) * R * broad;
				p.z -= pole * R * (0.6f + 0.15f * comp - 0.45f * recoil); // HANGS below him
				p.x *= 1f - 0.25f * pole * (1f - 0.3f * recoil);
				p.y *= 1f - 0.25f * pole * (1f - 0.3f * recoil);
				p.z += Mathf.SmoothStep(0f, 1f, d.z) * R * 0.35f * recoil; // the push RAYS toward the target (clamped local — it never stretches into a line in world space)
				v[i] = p;
				int a = i / (LO + 1), lo = i % (LO + 1);
				uv[i] = new Vector2(lo / (float)LO * 5f + now * 0.6f, a / (float)LA * 4f - now * 0.3f); // scrolling: the sand's own flow marks
			}
			mesh.vertices = v; mesh.uv = uv; mesh.RecalculateNormals(); mesh.RecalculateBounds();
			// Full opacity is reached once scale passes about 0.71.
			mpb.SetFloat(fadeId, Mathf.Clamp01(scale * 1.4f));
			mr.SetPropertyBlock(mpb);
			// alive SAND streaming round him (not a fog bloom), scaled with the mass
			int amt = Mathf.RoundToInt(Time.deltaTime * 160f * scale) + (Random.value < 0.5f ? 1 : 0);
			for (int n = 0; n < amt; n++)
			{
				float th = Random.value * 6.2832f;
				var radial = rot * new Vector3(Mathf.Cos(th), Mathf.Sin(th), Random.Range(-0.4f, 0.2f));
				var sp = pos + radial * R * scale * 1.15f;
				var tangent = Vector3.Cross(rot * Vector3.forward, radial);
				var vel = tangent.normalized * 3.2f + Vector3.down * 0.3f;
				Grains.Emit(sp, vel, Random.Range(0.07f, 0.16f), 0.3f);
			}
		}

		void Bands(float now)
		{
			if (!band)
			{
				var go = new GameObject("bands"); go.transform.SetParent(root, false);
				band = new Mesh { name = "GaaraShowerBands" }; band.MarkDynamic();
				bv = new Vector3[2 * 3 * (BS + 1)]; buv = new Vector2[bv.Length];
				var tris = new List<int>();
				for (int r = 0; r < 2; r++)
					for (int s = 0; s < BS; s++)
					{
						int i = r * (BS + 1) + s, j = i * 2;
						tris.AddRange(new[] { j, j + 2, j + 1, j + 1, j + 2, j + 3, j, j + 1, j + 2, j + 1, j + 3, j + 2 });
					}
				band.vertices = bv; band.SetTriangles(tris, 0);
				go.AddComponent<MeshFilter>().sharedMesh = band;
				br = go.AddComponent<MeshRenderer>(); br.sharedMaterial = CoffinLook.StreamMat; br.shadowCastingMode = ShadowCastingMode.Off;
			}
			for (int r = 0; r < 2; r++)
			{
				var tilt = Quaternion.Euler(30f + 70f * r, 80f * r, 0f);
				float rad = R * (1.08f + 0.08f * r), ribbon = R * 0.18f;
				float sp = now * (5f + 1.5f * r) + r * 2f, uvy = now * 2f;
				for (int s = 0; s <= BS; s++)
				{
					float a = s / (float)BS, w = sp + a * 4.4f;
					var p = tilt * new Vector3(Mathf.Cos(w), Mathf.Sin(w), 0f) * rad;
					var depth = tilt * Vector3.forward * ribbon * Mathf.Sin(a * Mathf.PI) * 0.5f;
					int i = (r * (BS + 1) + s) * 2;
					bv[i] = p - depth; bv[i + 1] = p + depth; buv[i] = new Vector2(0, a * 2f - uvy); buv[i + 1] = new Vector2(1, a * 2f - uvy);
				}
				for (int s = 0; s <= BS; s++) { int i = (2 * (BS + 1) + s) * 2; bv[i] = bv[i + 1] = Vector3.zero; } // spare row of the quad grid
			}
			band.vertices = bv; band.uv = buv; band.RecalculateBounds();
		}

		void OnDestroy() { if (root) Object.Destroy(root.gameObject); if (mesh) Object.Destroy(mesh); }
	}

	/// Helpers for the guard's sand: who owns a guard near a point, and the curved path the sand takes home.
	public static class DefenseWhip
	{
		public static float Travel = 0.045f;
		public static float StartU = 0.45f;

		public static CharacterBody Owner(Vector3 core)
		{
			// Only bodies with a SandGuard within 2.5 units count. The nearest wins, and null is
			// returned when none qualify.
			CharacterBody best = null; float dist = 2.5f;
			foreach (var b in CharacterBody.readOnlyInstancesList)
				if (b && b.GetComponent<SandGuard>())
				{
					var d = Vector3.Distance(b.corePosition, core);
					if (d < dist) { dist = d; best = b; }
				}
			return best;
		}

		/// Position along the path from the gourd round his body to where the shield held him, arcing outward and up
		/// on the way.
		public static System.Func<float, Vector3> Around(CharacterBody body, Transform gourd, Vector3 shield)
		{
			// The shield point is stored as an offset from the core, so the path's end follows him
			// as he moves.
			Vector3 coreAt0 = body.corePosition, shOff = shield - coreAt0;
			// EXPLICIT path, never a fold: the gourd → out around his core (arcing off to vary the line) → home to where
			// the shield held him.
			return u =>
			{
				var core = body ? body.corePosition : coreAt0;
				var gp = gourd ? gourd.position : core - Vector3.up * 0.2f;
				var shp = core + shOff;
				var toG = gp - core; var toSh = shp - core;
				float y0 = toG.y, y1 = toSh.y; toG.y = 0f; toSh.y = 0f;
				// The radius floors keep the start and end off the core axis, where the angle
				// would be meaningless.
				float R0 = Mathf.Max(0.25f, toG.magnitude), R1 = Mathf.Max(0.4f, toSh.magnitude);
				float a0 = Mathf.Atan2(toG.z, toG.x), a1 = Mathf.Atan2(toSh.z, toSh.x);
				// DeltaAngle gives the shortest signed turn, at most π, so the sand never goes
				// round the long way.
				float dA = Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, a1 * Mathf.Rad2Deg) * Mathf.Deg2Rad; // the route home (wraparound-free)
				float t = u, ang = a0 + dA * t;
				// u runs 0..1: r is R0 at the gourd and R1 at the shield, bulging 0.36 mid-way.
				// With R0 0.3 and R1 0.5, u = 0.5 gives 0.76.
				float r = Mathf.Lerp(R0, R1, Mathf.SmoothStep(0f, 1f, t)) + 0.36f * Mathf.Sin(Mathf.PI * t); // swings outward mid-way
				// Short turns under 0.6 rad get the taller 0.6 arc.
				float h = Mathf.Lerp(y0, y1, t) + (Mathf.Abs(dA) < 0.6f ? 0.6f : 0.35f) * Mathf.Sin(Mathf.PI * t);
				return core + new Vector3(Mathf.Cos(ang) * r, h, Mathf.Sin(ang) * r);
			};
		}
	}
}
