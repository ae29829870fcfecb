using System;
using UnityEngine;

namespace Villagers.Visuals
{
  /// <summary>A scarecrow for a field. It has a post with a cross-bar, a straw-stuffed tunic
  /// with sleeves along the bar, and a rope belt. Its sack head has cross-stitched eyes and
  /// a stitched smile, under a straw hat with a cord band. A scarf is knotted at the neck.
  /// It stands on a mound of soil, and a crow perches on one arm.</summary>
  internal static class ScarecrowModel
  {
    private const float ArmsY = 1.5f;             // height of the cross-bar on the post
    private const float NeckY = 1.66f;            // height of the neck, where the tunic ends

    internal static void Build(ZNetScene scene, GameObject prefab)
    {
      Material wood = ModelKit.DarkWood(scene);

      // How far the front of a round head of the given radius stands out at a sideways
      // offset, so stitches sit on its surface. Clamped so offsets past the radius never
      // produce NaNs.
      static float Surface(float radius, float arg) =>
          Mathf.Sqrt(Mathf.Max(0f, radius * radius - arg * arg)) + 0.004f;

      // Every painted material is derived from wood, so Paint may only be called after the null
      // check below.
      Material Paint(string name, float r, float g, float b) =>
          ModelKit.Painted(wood, "villagers_scarecrow_" + name, new Color(r, g, b));

      // No mesh or child object has been created yet, so returning here leaves the prefab
      // untouched.
      if (wood == null)
      {
        VillagersPlugin.Log.LogWarning("Wood material not found: the field scarecrow has no model.");
        return;
      }

      // Straw and cloth borrow the game's thatch and rag materials where they are found,
      // tinted; otherwise each part gets a plain painted colour.
      Material strawSource = ModelKit.FindMaterialNamed(scene, "straw",
          "wood_roof", "wood_roof_45", "wood_roof_top");
      // Tint channels above 1 brighten the borrowed thatch; the painted colour is used only when
      // no thatch material is found.
      Material straw = strawSource != null
          ? ModelKit.Tinted(strawSource, "villagers_scarecrow_straw", new Color(1.15f, 1.02f, 0.75f))
          : Paint("straw", 0.82f, 0.68f, 0.36f);
      Material ragsSource = ModelKit.FindMaterialNamed(scene, "rags",
          "ArmorRagsChest", "ArmorRagsLegs");
      Material tunic = ragsSource != null
          ? ModelKit.Tinted(ragsSource, "villagers_scarecrow_tunic", new Color(0.95f, 0.85f, 0.7f))
          : Paint("tunic", 0.5f, 0.4f, 0.28f);
      Material sack = ragsSource != null
          ? ModelKit.Tinted(ragsSource, "villagers_scarecrow_sack", new Color(1.3f, 1.2f, 1.0f))
          : Paint("sack", 0.68f, 0.58f, 0.4f);
      Material scarf = ragsSource != null
          ? ModelKit.Tinted(ragsSource, "villagers_scarecrow_scarf", new Color(1.4f, 0.35f, 0.25f))
          : Paint("scarf", 0.6f, 0.14f, 0.1f);
      // The post falls back to the dark wood, so it always has a material even without a pole or
      // beam material.
      Material post = ModelKit.Tinted(
          ModelKit.FindMaterial(scene, "wood_pole", "wood_beam") ?? wood,
          "villagers_scarecrow_post", new Color(0.75f, 0.68f, 0.6f));
      Material stitches = Paint("stitch", 0.1f, 0.08f, 0.06f);
      Material cord = Paint("rope", 0.45f, 0.36f, 0.24f);
      Material soil = Paint("soil", 0.24f, 0.17f, 0.11f);
      Material crow = Paint("crow", 0.07f, 0.07f, 0.09f);
      Material beak = Paint("beak", 0.25f, 0.22f, 0.18f);

      // The child takes the prefab's layer and is parented with worldPositionStays false, so all
      // the coordinates below stay local to the prefab.
      var root = new GameObject("FieldScarecrow") { layer = prefab.layer };
      root.transform.SetParent(prefab.transform, false);

      var postMesh = new MeshBuilder();
      var strawMesh = new MeshBuilder();
      var tunicMesh = new MeshBuilder();
      var headMesh = new MeshBuilder();
      var scarfMesh = new MeshBuilder();
      var stitchMesh = new MeshBuilder();
      var cordMesh = new MeshBuilder();
      var soilMesh = new MeshBuilder();
      var crowMesh = new MeshBuilder();
      var beakMesh = new MeshBuilder();

      // The fixed seed makes every build produce the same scarecrow. Each Rand call takes the next
      // value in sequence, so adding, removing or reordering a call shifts every jittered value
      // after it.
      var random = new System.Random(4242);
      float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);

      // A low mound of soil at the foot of the post, with a few loose stalks lying on it.
      soilMesh.Tube(
          new Vector3[] { Vector3.down * 0.05f, Vector3.up * 0.04f, Vector3.up * 0.1f, Vector3.up * 0.13f },
          new[] { 0.5f, 0.42f, 0.22f, 0.05f }, 14);
      for (int i = 0; i < 10; i++)
      {
        Vector3 a = Quaternion.Euler(0f, Rand(0f, 360f), 0f) * Vector3.forward * Rand(0.15f, 0.45f)
                    + Vector3.up * 0.06f;
        strawMesh.Beam(a, a + Quaternion.Euler(0f, Rand(0f, 360f), 0f) * Vector3.forward * Rand(0.1f, 0.2f),
                       0.025f, 0.01f, Vector3.up);
      }

      // The post and the cross-bar at shoulder height, bound with rope where they cross.
      postMesh.Beam(Vector3.zero, Vector3.up * 2.05f, 0.11f, 0.1f, Vector3.forward);
      postMesh.Beam(new Vector3(-0.78f, ArmsY, 0f), new Vector3(0.78f, ArmsY + 0.02f, 0f),
                    0.07f, 0.08f, Vector3.up);
      cordMesh.Tube(new[] { new Vector3(-0.07f, ArmsY, 0f), new Vector3(0.07f, ArmsY, 0f) },
                    new[] { 0.065f, 0.065f }, 8);

      // ---- The body: a stuffed tunic around the post, from the hem up to the neck. ----
      Vector3[] tiedAt = { Vector3.up * 0.82f, Vector3.up * 0.95f, Vector3.up * 1.12f,
                           Vector3.up * 1.18f, Vector3.up * 1.36f, Vector3.up * 1.52f,
                           Vector3.up * 1.60f, Vector3.up * NeckY };
      // There are eight radii for the eight rings in tiedAt. The last ring narrows to 0.07 at
      // NeckY so the tunic closes under the head.
      tunicMesh.Tube(tiedAt, new[] { 0.31f, 0.28f, 0.22f, 0.21f, 0.24f, 0.22f, 0.15f, 0.07f }, 16);
      // A rope belt at the waist.
      cordMesh.Tube(new[] { Vector3.up * 1.12f, Vector3.up * 1.16f }, new[] { 0.225f, 0.218f }, 16);
      // The loose ends of the belt's knot.
      cordMesh.Beam(new Vector3(0.12f, NeckY - 0.52f, 0.19f), new Vector3(0.16f, NeckY - 0.76f, 0.27f),
                    0.02f, 0.02f, Vector3.forward);
      // This shares its start with the first knot end, so both ends hang from one point.
      cordMesh.Beam(new Vector3(0.12f, NeckY - 0.52f, 0.19f), new Vector3(0.06f, NeckY - 0.72f, 0.28f),
                    0.02f, 0.02f, Vector3.forward);
      for (int i = 0; i < 14; i++)             // ragged flaps hanging from the hem
      {
        // The flaps are spread evenly, 360 / 14 ≈ 25.7° apart. The ±6° jitter is small enough to
        // keep them in order round the hem.
        float bearing = i * (360f / 14f) + Rand(-6f, 6f);
        Vector3 outward = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
        Vector3 from = Vector3.up * 0.84f + outward * 0.3f;
        float sag = Rand(0.08f, 0.24f);
        tunicMesh.Beam(from, from + outward * Rand(0.01f, 0.05f) - Vector3.up * sag,
                       Rand(0.07f, 0.12f), 0.012f, outward);
      }
      for (int i = 0; i < 26; i++)             // loose straw poking out below the hem
      {
        float bearing = i * (360f / 26f) + Rand(-5f, 5f);
        Vector3 outward = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
        Vector3 from = Vector3.up * 0.86f + outward * 0.22f;
        strawMesh.Beam(from, from + outward * Rand(0.05f, 0.14f) - Vector3.up * Rand(0.2f, 0.36f),
                       0.03f, 0.01f, outward);
      }

      // A sackcloth patch on the chest, stitched along its top and bottom edges.
      var patch = new Vector3(-0.1f, 1.32f, 0.235f);
      headMesh.Box(patch, Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.07f, 0.065f, 0.01f));
      for (int i = 0; i < 4; i++)
      {
        // The stitches fall at x = -0.16, -0.12, -0.08 and -0.04, evenly across the patch's 0.14
        // width.
        float x = patch.x - 0.06f + i * 0.04f;
        // z 0.248 puts the stitch just in front of the patch's face, so it shows above the cloth.
        stitchMesh.Beam(new Vector3(x, patch.y + 0.06f, 0.248f), new Vector3(x, patch.y + 0.08f, 0.244f),
                        0.008f, 0.006f, Vector3.forward);
        stitchMesh.Beam(new Vector3(x, patch.y - 0.06f, 0.248f), new Vector3(x, patch.y - 0.08f, 0.244f),
                        0.008f, 0.006f, Vector3.forward);
      }

      // The sleeves along the cross-bar, tied at the wrists, with cloth sagging under
      // them and straw sticking out of the cuffs.
      foreach (float side in new[] { -1f, 1f })
      {
        var shoulder = new Vector3(side * 0.16f, 1.52f, 0f);
        var elbow = new Vector3(side * 0.42f, 1.49f, 0f);
        var wrist = new Vector3(side * 0.62f, 1.48f, 0f);
        // The fourth point flares the sleeve back out past the wrist to form the cuff.
        tunicMesh.Tube(new[] { shoulder, elbow, wrist, wrist + new Vector3(side * 0.04f, -0.005f, 0f) },
                       new[] { 0.13f, 0.11f, 0.095f, 0.11f }, 12);
        // The band is 0.03 wide, centred on the wrist, in the direction of this side.
        cordMesh.Tube(new[] { wrist - new Vector3(side * 0.015f, 0f, 0f), wrist + new Vector3(side * 0.015f, 0f, 0f) },
                      new[] { 0.09f, 0.09f }, 10);
        for (int j = 0; j < 3; j++)
        {
          // The sagging cloth hangs at 30%, 55% and 80% of the way from shoulder to wrist.
          Vector3 top = Vector3.Lerp(shoulder, wrist, 0.3f + j * 0.25f) - Vector3.up * 0.1f;
          tunicMesh.Beam(top, top - Vector3.up * Rand(0.07f, 0.14f) + Vector3.right * side * 0.02f,
                         0.06f, 0.01f, Vector3.forward);
        }
        for (int j = 0; j < 12; j++)
        {
          Vector3 cuff = wrist + new Vector3(side * 0.03f, Rand(-0.05f, 0.05f), Rand(-0.05f, 0.05f));
          strawMesh.Beam(cuff, cuff + new Vector3(side * Rand(0.12f, 0.24f), Rand(-0.16f, 0.04f), Rand(-0.08f, 0.08f)),
                         0.025f, 0.01f, Vector3.forward);
        }
      }

      // Straw bristling out of the neck of the tunic.
      for (int i = 0; i < 12; i++)
      {
        Vector3 outward = Quaternion.Euler(0f, i * 30f + Rand(-8f, 8f), 0f) * Vector3.forward;
        Vector3 from = Vector3.up * NeckY + outward * 0.05f;
        strawMesh.Beam(from, from + outward * Rand(0.08f, 0.14f) + Vector3.up * Rand(-0.02f, 0.06f),
                       0.025f, 0.01f, Vector3.up);
      }

      // The sack head: gathered at the neck, round above it, tied off at the top.
      Vector3[] headAt = { Vector3.up * 1.64f, Vector3.up * (NeckY + 0.04f), Vector3.up * 1.76f,
                           Vector3.up * 1.86f, Vector3.up * 1.96f, Vector3.up * 2.03f,
                           Vector3.up * 2.07f };
      // There are seven radii for the seven rings in headAt. The 0.06 ring just above the neck is
      // the gathered tie. The last ring, at 0.02, closes the top.
      headMesh.Tube(headAt, new[] { 0.09f, 0.06f, 0.15f, 0.18f, 0.165f, 0.11f, 0.02f }, 16);

      // A scarf knotted round the neck, its two ends hanging down the chest.
      scarfMesh.Tube(new[] { Vector3.up * 1.65f, Vector3.up * (NeckY + 0.05f) }, new[] { 0.13f, 0.1f }, 14);
      scarfMesh.Beam(new Vector3(0.07f, 1.68f, 0.1f), new Vector3(0.13f, NeckY - 0.2f, 0.2f),
                     0.08f, 0.015f, Vector3.forward);
      scarfMesh.Beam(new Vector3(0.04f, 1.68f, 0.11f), new Vector3(0.02f, ArmsY, 0.2f),
                     0.07f, 0.015f, Vector3.forward);

      // Two cross-stitched eyes and a stitched smile on the front of the sack.
      foreach (float side in new[] { -1f, 1f })
      {
        // With Surface(0.17, 0.065), sqrt(0.0289 - 0.004225) ≈ 0.157, plus 0.004 gives z ≈ 0.161.
        // That puts the eye on the sack's surface at that sideways offset.
        var eye = new Vector3(side * 0.065f, 1.89f, Surface(0.17f, 0.065f));
        stitchMesh.Beam(eye + new Vector3(-0.025f, -0.025f, 0f), eye + new Vector3(0.025f, 0.025f, 0f),
                        0.014f, 0.01f, Vector3.forward);
        stitchMesh.Beam(eye + new Vector3(-0.025f, 0.025f, 0f), eye + new Vector3(0.025f, -0.025f, 0f),
                        0.014f, 0.01f, Vector3.forward);
      }
      for (int i = 0; i < 6; i++)
      {
        // The six segments run from x = -0.075 to 0.105. Since y = 1.79 + 3x², the ends sit higher
        // than the middle, giving a smile. At x = -0.075, y ≈ 1.807.
        float x = -0.075f + i * 0.03f;
        float y = 1.79f + x * x * 3f;
        float z = Surface(0.155f, x);
        // Each segment's end is placed on the surface at its own x, so the stitch follows the
        // curve of the head instead of cutting into it.
        float zNext = Surface(0.155f, x + 0.03f);
        // The short cross-stitch sits at the segment's midpoint, on the surface there.
        float zMid = Surface(0.155f, x + 0.015f);
        stitchMesh.Beam(new Vector3(x, y, z), new Vector3(x + 0.03f, y + (x + 0.015f) * 0.18f, zNext),
                        0.01f, 0.01f, Vector3.forward);
        stitchMesh.Beam(new Vector3(x + 0.015f, y - 0.015f, zMid), new Vector3(x + 0.015f, y + 0.015f, zMid),
                        0.006f, 0.008f, Vector3.forward);
      }

      // A straw hat: a wide brim and a rounded crown with a cord band, and ragged straw
      // sticking out round the edge of the brim.
      Vector3 holeCentre = Vector3.up * 1.96f;
      // The brim's inner radius, 0.12, is smaller than the crown's base radius, 0.17, so no gap
      // shows between brim and crown.
      strawMesh.Annulus(holeCentre, 0.12f, 0.36f, 0f, 0.025f, 20);
      strawMesh.Tube(new[] { holeCentre, holeCentre + Vector3.up * 0.07f,
                             holeCentre + Vector3.up * 0.13f, holeCentre + Vector3.up * 0.16f },
                     new[] { 0.17f, 0.16f, 0.12f, 0.02f }, 16);
      // The band is slightly wider than the crown at that height, so it sits on top of the straw.
      cordMesh.Tube(new[] { holeCentre + Vector3.up * 0.02f, holeCentre + Vector3.up * 0.05f },
                    new[] { 0.172f, 0.168f }, 16);
      for (int i = 0; i < 18; i++)
      {
        float bearing = i * (360f / 18f) + Rand(-6f, 6f);
        Vector3 tip = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
        // The tufts start at 0.34, just inside the brim's 0.36 edge, so they grow out from the
        // rim.
        Vector3 from = holeCentre + tip * 0.34f + Vector3.up * 0.012f;
        strawMesh.Beam(from, from + tip * Rand(0.03f, 0.08f) - Vector3.up * Rand(0.01f, 0.04f),
                       0.03f, 0.008f, Vector3.up);
      }

      // A crow perched on the left arm: body, head, tail, two legs and a beak.
      var crowBody = new Vector3(-0.5f, 1.60f, 0.02f);
      // crowBody is the centre of the crow's body. At x = -0.5 it sits over the left sleeve, between
      // the elbow at -0.42 and the wrist at -0.62.
      crowMesh.Tube(new[] { crowBody + new Vector3(0.1f, -0.03f, 0f), crowBody,
                            crowBody + new Vector3(-0.08f, 0.04f, 0f) },
                    new[] { 0.02f, 0.06f, 0.05f }, 10);
      crowMesh.Sphere(crowBody + new Vector3(-0.1f, 0.08f, 0f), 0.045f, 6, 10);
      crowMesh.Beam(crowBody + new Vector3(0.06f, -0.01f, 0f), crowBody + new Vector3(0.2f, -0.06f, 0f),
                    0.07f, 0.012f, Vector3.up);
      foreach (float legZ in new[] { -0.03f, 0.03f })             // the legs, down to the sleeve
      {
        // Both legs end at y 1.54, on either side of the body's centre line.
        crowMesh.Beam(crowBody + new Vector3(0f, -0.04f, legZ), new Vector3(crowBody.x, 1.54f, crowBody.z + legZ),
                      0.01f, 0.01f, Vector3.forward);
      }
      beakMesh.Tube(new[] { crowBody + new Vector3(-0.14f, 0.08f, 0f), crowBody + new Vector3(-0.2f, 0.07f, 0f) },
                    new[] { 0.015f, 0.002f }, 6);

      // Each part is emitted as one child mesh with a single material, so all the pieces sharing a
      // material are drawn together.
      ModelKit.Emit(root.transform, "scarecrow_post", postMesh, post);
      ModelKit.Emit(root.transform, "scarecrow_straw", strawMesh, straw);
      ModelKit.Emit(root.transform, "scarecrow_tunic", tunicMesh, tunic);
      ModelKit.Emit(root.transform, "scarecrow_head", headMesh, sack);
      ModelKit.Emit(root.transform, "scarecrow_scarf", scarfMesh, scarf);
      ModelKit.Emit(root.transform, "scarecrow_stitches", stitchMesh, stitches);
      ModelKit.Emit(root.transform, "scarecrow_cord", cordMesh, cord);
      ModelKit.Emit(root.transform, "scarecrow_mound", soilMesh, soil);
      ModelKit.Emit(root.transform, "scarecrow_crow", crowMesh, crow);
      ModelKit.Emit(root.transform, "scarecrow_beak", beakMesh, beak);

      // Colliders for the upright figure and for the cross-bar.
      ModelKit.AddBoxCollider(root.transform, Vector3.up * 1.05f,
                              new Vector3(0.5f, 2.1f, 0.45f), Quaternion.identity);
      // Its 1.7 width covers the ±0.78 bar plus the straw sticking out of the cuffs.
      ModelKit.AddBoxCollider(root.transform, Vector3.up * ArmsY,
                              new Vector3(1.7f, 0.25f, 0.25f), Quaternion.identity);
      // The area marker is added last, after the model and its colliders are in place on the
      // prefab.
      ZoneModel.AddAreaMarker(scene, prefab);
    }
  }
}
