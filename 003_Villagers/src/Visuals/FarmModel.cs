using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Visuals
{
  internal static class FarmModel
  {
    private const float HalfWidth = 1.35f;
    private const float BackZ = -0.65f;
    private const float FrontZ = 0.75f;
    private const float BackHeight = 2.45f;
    private const float FrontHeight = 2.0f;

    internal static void Build(ZNetScene scene, GameObject farm)
    {
      Material darkWood = ModelKit.DarkWood(scene);
      Material Paint(string name, float r, float g, float b) =>
        ModelKit.Painted(darkWood, "villagers_farm_" + name, new Color(r, g, b));
      // Paint is a local function and is only called after this check, so it never receives a null
      // base material.
      if (darkWood == null)
      {
        VillagersPlugin.Log.LogWarning("Wood material not found: the farm keeps the plain chest look.");
        return;
      }
      // The straw material of the vanilla wooden roofs, else a painted match.
      Material straw = ModelKit.FindMaterialNamed(scene, "straw", RoofPrefabs);
      // When the roof straw is found, the bale and sheaf materials are tinted copies of it;
      // otherwise all three share the one painted straw.
      Material sheaf = straw != null ? straw : Paint("straw", 0.80f, 0.66f, 0.34f);
      Material bale = straw != null ? ModelKit.Tinted(straw, "villagers_farm_bale",
        new Color(1.10f, 1.00f, 0.78f)) : sheaf;
      Material sheafStalks = straw != null ? ModelKit.Tinted(straw, "villagers_farm_sheaf",
        new Color(1.20f, 1.00f, 0.60f)) : sheaf;
      Material burlap = ModelKit.FindMaterialNamed(scene, "rags", "ArmorRagsChest", "ArmorRagsLegs");
      Material cloth = burlap != null ? ModelKit.Tinted(burlap, "villagers_farm_sack",
        new Color(1.15f, 1.05f, 0.85f)) : Paint("burlap", 0.58f, 0.48f, 0.32f);
      // The wicker is always a tint of some wood, falling back to the dark wood when no building
      // wood material is found.
      Material wickerWood = ModelKit.FindMaterial(scene, new[] { "wood_beam", "wood_pole", "wood_wall" })
        ?? darkWood;
      Material wicker = ModelKit.Tinted(wickerWood, "villagers_farm_wicker",
        new Color(0.95f, 0.75f, 0.50f));
      Material cord = Paint("rope", 0.45f, 0.36f, 0.24f);
      Material clay = Paint("clay", 0.55f, 0.30f, 0.18f);
      Material soil = Paint("soil", 0.22f, 0.15f, 0.10f);
      Material leaf = Paint("leaf", 0.27f, 0.55f, 0.20f);
      Material carrot = Paint("carrot", 0.92f, 0.46f, 0.10f);
      Material turnip = Paint("turnip", 0.82f, 0.68f, 0.80f);
      Material onion = Paint("onion", 0.78f, 0.56f, 0.30f);
      Material metal = ModelKit.Metal(darkWood, "villagers_farm_metal");

      // The model is centred on the farm's existing bounds in x and z, but stays on the ground at
      // y = 0.
      Bounds core = ModelKit.LocalBounds(farm.transform, farm.transform);
      Vector3 origin = new Vector3(core.center.x, 0f, core.center.z);
      GameObject model = new GameObject("VillageFarm") { layer = farm.layer };
      model.transform.SetParent(farm.transform, false);

      // One mesh builder per material, so each material becomes a single emitted mesh.
      var builders = new Dictionary<Material, MeshBuilder>();
      MeshBuilder B(Material material)
      {
        // Builders are created on first use; asking twice for the same material returns the same
        // builder.
        if (!builders.TryGetValue(material, out MeshBuilder b)) builders[material] = b = new MeshBuilder();
        return b;
      }
      Vector3 P(float x, float y, float z) => origin + new Vector3(x, y, z);

      var colliders = new List<(Vector3 center, Vector3 size)>();
      // A fixed seed gives every farm the same scatter of sacks, stalks and crops, so the model
      // looks identical each time it is built.
      var rng = new System.Random(5150);
      float Rand(float min, float max) => min + (float)rng.NextDouble() * (max - min);

      var wood = B(darkWood);
      // --- Structure: posts, side rafters and rails (open front; roof slopes south) --
      foreach (float sx in new[] { -HalfWidth, HalfWidth })
      {
        wood.Beam(P(sx, 0f, BackZ), P(sx, BackHeight, BackZ), 0.15f, 0.15f, Vector3.forward);
        wood.Beam(P(sx, 0f, FrontZ), P(sx, FrontHeight, FrontZ), 0.15f, 0.15f, Vector3.forward);
        wood.Beam(P(sx, BackHeight - 0.05f, BackZ), P(sx, FrontHeight - 0.05f, FrontZ), 0.10f, 0.12f, Vector3.right);
        wood.Beam(P(sx, 1.45f, FrontZ), P(sx, FrontHeight - 0.08f, 0.30f), 0.07f, 0.07f, Vector3.right);
        // Colliders on the corner posts.
        colliders.Add((P(sx, BackHeight / 2f, BackZ),
          new Vector3(0.16f, BackHeight, 0.16f)));
        colliders.Add((P(sx, FrontHeight / 2f, FrontZ),
          new Vector3(0.16f, FrontHeight, 0.16f)));
      }
      wood.Beam(P(-HalfWidth - 0.15f, BackHeight, BackZ),
        P(HalfWidth + 0.15f, BackHeight, BackZ), 0.13f, 0.13f, Vector3.up);
      wood.Beam(P(-HalfWidth - 0.15f, FrontHeight, FrontZ),
        P(HalfWidth + 0.15f, FrontHeight, FrontZ), 0.13f, 0.13f, Vector3.up);
      // The thatch is carried by battens, like a real roof, not the rails alone.
      for (float x = -HalfWidth; x <= HalfWidth + 0.01f; x += 0.675f)
        wood.Beam(P(x, BackHeight + 0.08f, BackZ - 0.2f), P(x, FrontHeight + 0.08f, FrontZ + 0.3f),
          0.06f, 0.06f, Vector3.up);
      // --- The thatched roof: three overlapping courses down to the front eaves --
      Vector3 eaveBack = new Vector3(0f, BackHeight + 0.2f, BackZ - 0.35f);
      Vector3 eaveFront = new Vector3(0f, FrontHeight + 0.05f, FrontZ + 0.50f);
      Vector3 along = (eaveFront - eaveBack).normalized;
      Vector3 up = Vector3.Cross(along, Vector3.right).normalized;
      // The cross product of a downward slope with +x can point down; flipping keeps "up" on the
      // outer face of the thatch, which the course offsets and eave strands rely on.
      if (up.y < 0f) up = -up;
      Vector3 across = Vector3.right;
      for (int j = 0; j < 3; j++)
      {
        // Each course spans a third of the slope, widened by 0.02 below and 0.08 above so
        // neighbours overlap; for j = 1 that is 0.313 to 0.747 of the way from back to front eave.
        float lo = j / 3f - 0.02f;
        float hi = (j + 1f) / 3f + 0.08f;
        // The Max and Min clamps keep the first and last course from running past the eaves, and
        // each later course sits 0.025 lower so it tucks under the one above.
        Vector3 slopeLow = origin + Vector3.Lerp(eaveBack, eaveFront, Mathf.Max(0f, lo))
          + up * (0.12f - j * 0.025f);
        Vector3 slopeHigh = origin + Vector3.Lerp(eaveBack, eaveFront, Mathf.Min(1f, hi))
          + up * (0.06f - j * 0.025f);
        Vector3 center = (slopeLow + slopeHigh) * 0.5f;
        B(sheaf).Box(center, across, (slopeHigh - slopeLow).normalized,
          Vector3.Cross(across,  (slopeHigh - slopeLow).normalized),
          new Vector3(HalfWidth + 0.4f - j * 0.03f, Vector3.Distance(slopeLow, slopeHigh) * 0.5f, 0.09f));
      }
      // The thatched eaves hang below the line of the rails behind them.
      for (float x = -HalfWidth - 0.35f; x < HalfWidth + 0.4f; x += 0.07f)
      {
        Vector3 top = origin + (eaveFront + new Vector3(x, 0.02f, -0.05f));
        float len = Rand(0.08f, 0.2f);
        B(sheaf).Beam(top, top + along * len + Vector3.down * len * 0.4f
          + new Vector3(Rand(-0.03f, 0.03f), 0f, 0f), 0.06f, 0.02f, up);
      }
      // A ridge bar caps the back edge; rope bands bind it at intervals.
      Vector3 ridgeA = origin + eaveBack + up * 0.16f + new Vector3(-(HalfWidth + 0.45f), 0f, 0.10f);
      Vector3 ridgeB = origin + eaveBack + up * 0.16f + new Vector3(HalfWidth + 0.45f, 0f, 0.10f);
      B(sheaf).Tube(new[] { ridgeA, ridgeB }, new[] { 0.11f, 0.11f }, 10);
      // Bands fall at t = 0.1, 0.3, 0.5, 0.7 and 0.9, five evenly spread across the ridge.
      for (float t = 0.1f; t < 1f; t += 0.2f)
      {
        Vector3 lash = Vector3.Lerp(ridgeA, ridgeB, t);
        // The band radius of 0.118 is just over the ridge's 0.11, so the cord shows around the
        // straw.
        B(cord).Tube(new[] { lash - Vector3.right * 0.02f, lash + Vector3.right * 0.02f },
          new[] { 0.118f, 0.118f }, 10);
      }
      // --- Woven wicker panel along the back wall ---------------------------------
      for (float x = -1.2f; x < HalfWidth; x += 0.30f) // Vertical staves.
        wood.Beam(P(x, 0f, BackZ), P(x, 1.3f, BackZ), 0.05f, 0.05f, Vector3.forward);
      for (int r = 0; r < 13; r++)
      {
        // Rows rise from 0.10 in steps of 0.09, so thirteen rows reach 1.18, below the 1.3 tops of
        // the staves.
        float y = 0.10f + r * 0.09f;
        // The weave alternates in and out of the wall plane on each row, with the middle point set
        // opposite to the ends.
        float dz = (r % 2 == 0) ? 0.025f : -0.025f;
        B(wicker).Tube(new[] { P(-HalfWidth, y, BackZ + dz),
          P(0f, y, BackZ - dz), P(HalfWidth, y, BackZ + dz) }, new[] { 0.025f, 0.025f, 0.025f }, 6);
      }

      // --- Bench and tidied sacks, under the back slope --------------------------
      colliders.Add((P(0f, 0.65f, BackZ), new Vector3(2.7f, 1.3f, 0.12f)));
      var timber = B(darkWood);
      // Bench: top, lower shelf and four legs.
      timber.Box(P(0f, 0.88f, -0.30f), new Vector3(2.3f, 0.06f, 0.6f));
      timber.Box(P(0f, 0.28f, -0.30f), new Vector3(2.2f, 0.04f, 0.5f));
      foreach (float sx in new[] { -1.05f, 1.05f })
        foreach (float sz in new[] { -0.54f, -0.06f })
          timber.Beam(P(sx, 0f, sz), P(sx, 0.88f, sz), 0.07f, 0.07f, Vector3.forward);
      colliders.Add((P(0f, 0.44f, -0.30f), new Vector3(2.3f, 0.88f, 0.62f)));
      // Sacks on the bench, each a tube gathered at a drawstring.
      for (int i = 0; i < 4; i++) // A row of round-bottomed grain sacks with drawstrings.
        AddSack(B(cloth), B(cord), P(-0.95f + i * 0.19f, 0.91f, -0.30f + Rand(-0.12f, 0.10f)),
          Rand(0.065f, 0.085f), Rand(1.1f, 1.4f));
      // --- Clay pots with spear-grass sprouting out of the soil -------------------
      for (int i = 0; i < 3; i++)
      {
        Vector3 pt = P(-0.12f + i * 0.24f, 0.91f, -0.25f);
        B(clay).Frustum(pt, 0.06f, 0.085f, 0f, 0.14f, 12);
        B(clay).Annulus(pt + Vector3.up * 0.14f, 0.07f, 0.095f, 0f, 0.02f, 12);
        B(soil).Frustum(pt + Vector3.up * 0.115f, 0.075f, 0.075f, 0f, 0.015f, 12);
        for (int g = 0; g < 4; g++) // A few spear-grass blades per pot.
        {
          Vector3 root = pt + new Vector3(Rand(-0.035f, 0.035f), 0.13f, Rand(-0.035f, 0.035f));
          B(leaf).Beam(root, root + new Vector3(Rand(-0.05f, 0.05f), Rand(0.08f, 0.13f), Rand(-0.05f, 0.05f)),
            0.035f, 0.008f, Vector3.forward);
        }
      }

      // --- Nursery tray at the right end of the bench ------------------------------
      Vector3 benchPos = P(0.8f, 0.91f, -0.30f);
      timber.Box(benchPos + Vector3.up * 0.04f, new Vector3(0.50f, 0.08f, 0.36f));
      B(soil).Box(benchPos + Vector3.up * 0.075f, new Vector3(0.44f, 0.02f, 0.30f));
      for (int r = 0; r < 4; r++) // Four rows of seedlings pushing up through the soil.
        for (int c = 0; c < 3; c++)
        {
          Vector3 sd = benchPos + new Vector3(-0.16f + r * 0.105f, 0.085f, -0.10f + c * 0.10f);
          B(leaf).Beam(sd, sd + new Vector3(0.025f, Rand(0.05f, 0.08f), 0f), 0.03f, 0.008f, Vector3.forward);
          B(leaf).Beam(sd, sd + new Vector3(-0.025f, Rand(0.05f, 0.08f), 0.01f), 0.03f, 0.008f, Vector3.right);
        }
      // Larger sacks on the lower shelf: round tubes with a drawstring gathered at the top.
      foreach ((float sx, float r) in new[] { (-0.7f, 0.17f), (-0.32f, 0.15f), (0.45f, 0.18f) })
        AddSack(B(cloth), B(cord), P(sx, 0.30f, -0.30f), r, 1.6f);

      // --- Drying rail under the front roof, with sheaves and two onion braids ----
      float[] strings = { -1.0f, -0.62f, -0.22f, 0.22f, 0.62f, 1.0f };
      for (int sx = 0; sx < strings.Length; sx++)
      {
        Vector3 hook = P(strings[sx], 1.93f, FrontZ);
        float hang = Rand(0.08f, 0.16f);
        B(cord).Beam(hook, hook - Vector3.up * hang, 0.015f, 0.015f, Vector3.forward);
        Vector3 knot = hook - Vector3.up * hang;
        // Strings 2 and 4 get onion braids; every other string gets a sheaf.
        if (sx == 2 || sx == 4) // Onions strung in a braid.
        {
          for (int k = 0; k < 6; k++)
            B(onion).Sphere(knot - Vector3.up * (0.05f + k * 0.07f)
              + Vector3.right * ((k % 2 == 0) ? 0.03f : -0.03f), 0.042f, 5, 8);
          B(sheaf).Beam(knot, knot - Vector3.up * 0.45f, 0.025f, 0.025f, Vector3.forward); // the dry tail
        }
        else
          AddSheaf(B(sheafStalks), B(cord), knot, rng);
      }
      // --- Straw bales piled at the east end ----------------------------------------
      foreach (Vector3 center in new[] { P(1.97f, 0.22f, -0.30f), P(1.97f, 0.22f, 0.42f),
        P(1.95f, 0.66f, 0.06f) })
      {
        Quaternion tilt = Quaternion.Euler(0f, Rand(-6f, 6f), 0f);
        B(bale).Box(center, tilt * Vector3.right, Vector3.up, tilt * Vector3.forward,
          new Vector3(0.36f, 0.22f, 0.32f));
        foreach (float dz in new[] { -0.18f, 0.18f }) // binding cord, two ropes of twine
          B(cord).Box(center + tilt * new Vector3(0f, 0f, dz), tilt * Vector3.right, Vector3.up,
            tilt * Vector3.forward, new Vector3(0.37f, 0.225f, 0.015f));
        for (int w = 0; w < 6; w++) // loose stalks lying on top of the bale
        {
          Vector3 stalk = center + tilt * new Vector3(Rand(-0.30f, 0.30f), 0.22f, Rand(-0.25f, 0.25f));
          B(sheaf).Beam(stalk, stalk + tilt * new Vector3(Rand(-0.15f, 0.15f), 0.01f, Rand(-0.15f, 0.15f)),
            0.03f, 0.01f, Vector3.up);
        }
      }
      // One box encloses all three bales, the top one included.
      colliders.Add((P(1.95f, 0.45f, 0.06f), new Vector3(0.8f, 0.9f, 1.4f)));

      // --- Wooden vegetable bed full of crops ---------------------------------------
      Vector3 planter = P(-2.10f, 0f, 0.05f);
      foreach (float sx in new[] { -1f, 1f })
      {
        timber.Box(planter + new Vector3(sx * 0.42f, 0.13f, 0f), new Vector3(0.06f, 0.26f, 1.56f));
        timber.Box(planter + new Vector3(0f, 0.13f, sx * 0.75f), new Vector3(0.84f, 0.26f, 0.06f));
      }
      B(soil).Box(planter + new Vector3(0f, 0.20f, 0f), new Vector3(0.80f, 0.08f, 1.46f));
      // Three rows in the bed, each row a different crop: the Carrot, Turnip and Onion
      // growth models where their prefabs exist, else hand-built stand-ins.
      string[] troughCrop = { "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion" };
      for (int row = 0; row < 3; row++)
        for (int side = 0; side < 2; side++) // A pair of plants side by side in each row.
        {
          Vector3 pt = planter + new Vector3(side == 0 ? -0.18f : 0.18f, 0.24f, -0.5f + row * 0.5f);
          // When the crop prefab is missing, a green cone stands in at that spot so the bed is
          // never left bare.
          if (!AddPlant(scene, model.transform, troughCrop[row], pt, Rand(0f, 360f)))
            B(leaf).Frustum(pt, 0.03f, 0.10f, 0f, 0.25f, 6); // a leafy stand-in
        }
      colliders.Add((planter + Vector3.up * 0.13f, new Vector3(0.9f, 0.26f, 1.56f)));

      // --- The day's harvest gathered in baskets at the front --------------------
      foreach ((Vector3 basketPos, int kind) in new[] { (P(-0.7f, 0f, 1.25f), 0),
        (P(-0.1f, 0f, 1.35f), 1), (P(0.5f, 0f, 1.20f), 2) })
      {
        AddBasket(B(wicker), basketPos);
        for (int i = 0; i < 8; i++)
        {
          Vector3 spot = basketPos + new Vector3(Rand(-0.15f, 0.15f), 0.26f + Rand(0f, 0.05f),
            Rand(-0.15f, 0.15f));
          if (kind == 0) // Carrots lying in the basket, with their green tops.
          {
            Quaternion tilt = Quaternion.Euler(Rand(55f, 85f), Rand(0f, 360f), 0f);
            Vector3 tip = spot + tilt * Vector3.up * 0.17f;
            B(carrot).Tube(new[] { spot, Vector3.Lerp(spot, tip, 0.4f), tip },
              new[] { 0.028f, 0.022f, 0.004f }, 8);
            for (int l = 0; l < 3; l++)
              B(leaf).Beam(spot, spot - tilt * Vector3.up * 0.02f
                + new Vector3(Rand(-0.06f, 0.06f), Rand(0.06f, 0.10f), Rand(-0.06f, 0.06f)),
                0.025f, 0.006f, Vector3.forward);
          }
          else if (kind == 1) // Turnips: roundish bulb with a thread of a tail.
          {
            B(turnip).Sphere(spot, 0.07f, 6, 10);
            B(turnip).Tube(new[] { spot - Vector3.up * 0.06f, spot - Vector3.up * 0.11f },
              new[] { 0.025f, 0.004f }, 6);
            for (int l = 0; l < 3; l++)
              B(leaf).Beam(spot + Vector3.up * 0.05f, spot + new Vector3(Rand(-0.07f, 0.07f),
                Rand(0.13f, 0.18f), Rand(-0.07f, 0.07f)), 0.04f, 0.006f, Vector3.forward);
          }
          else // Onions piled in a low mound, each with a dry neck.
          {
            B(onion).Sphere(spot, 0.06f, 6, 10);
            B(onion).Tube(new[] { spot + Vector3.up * 0.05f, spot + Vector3.up * 0.10f },
              new[] { 0.02f, 0.006f }, 6);
          }
        }
        colliders.Add((basketPos + Vector3.up * 0.15f, new Vector3(0.5f, 0.3f, 0.5f)));
      }

      // --- A hoe leaned by the vegetable bed, and a sickle by the front-right post ---
      Vector3 hoeFoot = planter + new Vector3(0.67f, 0.02f, 0.65f);
      Vector3 hoeTop = planter + new Vector3(0.47f, 1.4f, 0.4f);
      timber.Beam(hoeFoot, hoeTop, 0.045f, 0.045f, Vector3.forward);
      B(metal).Box(hoeFoot + new Vector3(0.04f, 0.07f, 0.05f), new Vector3(0.18f, 0.13f, 0.02f));
      Vector3 hookHand = P(1.60f, 0.02f, 1.10f);
      Vector3 head = P(1.43f, 1.50f, 0.81f);
      timber.Beam(hookHand + Vector3.up * 0.08f, head, 0.045f, 0.045f, Vector3.forward);
      timber.Box(hookHand + Vector3.up * 0.08f, new Vector3(0.36f, 0.04f, 0.05f)); // handguard
      for (int t = 0; t < 6; t++) // saw-teeth along the cutting edge
      {
        Vector3 tooth = hookHand + new Vector3(-0.15f + t * 0.06f, 0.06f, 0.02f);
        timber.Beam(tooth, tooth - Vector3.up * 0.07f + Vector3.forward * 0.03f,
          0.015f, 0.015f, Vector3.forward);
      }

      // The running index keeps the emitted mesh names unique, one per material.
      int m = 0;
      foreach (KeyValuePair<Material, MeshBuilder> kv in builders)
        ModelKit.Emit(model.transform, "farm_" + (m++), kv.Value, kv.Key);
      foreach ((Vector3 center, Vector3 size) in colliders)
        ModelKit.AddBoxCollider(model.transform, center, size, Quaternion.identity);
      VillagersPlugin.Log.LogInfo("Village farm built (thatched shed, potting bench, vegetable bed, straw bales); straw "
        + (straw != null ? straw.name : "painted") + ", cloth " + (burlap != null ? burlap.name : "painted") + ".");
    }

    internal static void AddSack(MeshBuilder cloth, MeshBuilder cord, Vector3 foot, float radius, float tall)
    {
      // Height is the diameter times the stretch factor; a radius of 0.17 with a factor of 1.6
      // gives a sack 0.544 tall.
      float height = radius * 2f * tall;
      var ring = new[] { foot, foot + Vector3.up * (height * 0.08f),
        foot + Vector3.up * (height * 0.35f), foot + Vector3.up * (height * 0.65f),
        foot + Vector3.up * (height * 0.86f), foot + Vector3.up * (height * 0.95f),
        foot + Vector3.up * (height * 1.08f) };
      // The radii bulge a little past the radius at mid-height, pinch to 0.28 at the neck and
      // flare back out at the top; each one pairs with the matching ring height.
      var rings = new[] { radius * 0.75f, radius * 0.97f, radius * 1.05f, radius * 0.95f,
        radius * 0.45f, radius * 0.28f, radius * 0.45f };
      cloth.Tube(ring, rings, 12);
      cloth.Frustum(foot, radius * 0.75f, radius * 0.75f, 0f, 0.005f, 12); // bottom hem
      // The cap sits just under the top ring, closing the flared mouth of the sack.
      cloth.Frustum(ring[6] - Vector3.up * 0.01f, radius * 0.40f, radius * 0.10f, 0f, 0.012f, 12);
      // Drawstring: a cord cinched around the gathered neck.
      cord.Tube(new[] { ring[5] - Vector3.up * 0.012f, ring[5] + Vector3.up * 0.012f },
        new[] { radius * 0.32f, radius * 0.32f }, 10);
    }

    private static void AddSheaf(MeshBuilder stalks, MeshBuilder cord, Vector3 hook, System.Random rng)
    {
      // This shares the caller's generator, so every sheaf draws further values from the same
      // seeded sequence.
      float Rand(float min, float max) => min + (float)rng.NextDouble() * (max - min);
      // A sheaf: stalks hanging in a ring from a string knot at the rafter.
      cord.Tube(new[] { hook - Vector3.up * 0.04f, hook - Vector3.up * 0.09f },
        new[] { 0.035f, 0.035f }, 8);
      for (int i = 0; i < 16; i++)
      {
        // Sixteen stalks are spread 22.5 degrees apart, each jittered by up to 10 degrees.
        float yaw = i * 360f / 16f + Rand(-10f, 10f);
        Vector3 outward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Vector3 root = hook - Vector3.up * 0.02f + outward * 0.02f;
        Vector3 tip = hook - Vector3.up * Rand(0.36f, 0.46f) + outward * Rand(0.06f, 0.11f);
        stalks.Beam(root, tip, 0.022f, 0.012f, outward);
        // A dry ear at the tip.
        Vector3 head = root - tip;
        Vector3 curl = tip - head.normalized * -0.01f;
        head = tip - root;
        stalks.Beam(curl, curl + head.normalized * 0.07f + outward * 0.01f, 0.03f, 0.02f, outward);
      }
    }

    // A woven frustum basket on a small footring.
    private static void AddBasket(MeshBuilder wicker, Vector3 foot)
    {
      wicker.Frustum(foot, 0.19f, 0.19f, 0f, 0.02f, 14);
      for (int wr = 0; wr < 6; wr++) // Wicker bands winding up the sides.
      {
        // Each band rises 0.04 and widens 0.012, with odd bands pushed out 0.006 so the weave
        // reads as alternating.
        float wy = 0.02f + wr * 0.04f;
        float wrad = 0.19f + wr * 0.012f;
        float w0 = wrad + (wr % 2) * 0.006f, w1 = wrad + 0.012f + (wr % 2) * 0.006f;
        wicker.Tube(new[] { foot + Vector3.up * wy, foot + Vector3.up * (wy + 0.04f) },
          new[] { w0, w1 }, 14);
      }
      wicker.Annulus(foot + Vector3.up * 0.26f, 0.24f, 0.27f, 0f, 0.03f, 14); // rolled rim
      for (int s = 0; s < 10; s++) // 10 slats up the sides
      {
        // Ten slats at 36 degrees apart go all the way around the basket.
        Vector3 d = Quaternion.Euler(0f, s * 36f, 0f) * Vector3.forward;
        wicker.Beam(foot + d * 0.19f, foot + d * 0.255f + Vector3.up * 0.26f,
          0.015f, 0.015f, d);
      }
    }

    private static bool AddPlant(ZNetScene scene, Transform parent, string prefab, Vector3 spot, float yaw)
    {
      GameObject plant = ModelKit.CopyVisual(scene, prefab, parent, false);
      if (plant == null) return false;
      plant.SetActive(true);
      plant.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
      // Scale the crop model down and stand it on the soil.
      Bounds bounds = ModelKit.FitHeight(plant, parent, 0.42f, 0.40f);
      // The plant is centred on the spot in x and z and rests its lowest point 0.03 below the
      // spot, sinking it slightly into the soil.
      plant.transform.localPosition += new Vector3(spot.x - bounds.center.x,
        spot.y - bounds.min.y - 0.03f, spot.z - bounds.center.z);
      return true;
    }

    // The vanilla roof prefabs searched for the straw material; if none is found the
    // shed is painted instead of textured.
    private static readonly string[] RoofPrefabs =
      { "wood_roof", "wood_roof_45", "wood_roof_top", "wood_roof_top_45", "wood_roof_ocorner", "wood_roof_icorner" };
  }
}
