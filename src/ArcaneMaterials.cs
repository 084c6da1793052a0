/*
 * Builds and caches the renderer material arrays for tiered rune storage pieces and their relays,
 * each in lit and unlit form. Every material is cloned from the Bronze prefab's mesh material,
 * given a plain white texture and recolored, so each array is created on first request and then
 * shared. Each array holds backing, edge, and the same crystal material in its last two slots.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RuneStorage;

internal static class ArcaneMaterials
{
	private static readonly Color InactiveCrystal = new(0.48f, 0.48f, 0.48f);
	/// <summary>
	/// Two slots per tier, unlit then lit, so tiers 1 to 4 map to indexes 0 to 7.
	/// </summary>
	private static readonly Material[][] Finishes = new Material[8][];
	private static readonly Material[][] RelayFinishes = new Material[2][];

	internal static Material[] RelayFinish(bool lit)
	{
		var index = lit ? 1 : 0;
		if (RelayFinishes[index] != null)
			return RelayFinishes[index];

		// Relays reuse the unlit tier 4 backing and edge, copying only its crystal so the shared
		// tier 4 crystal is not recolored.
		var focus = Finish(4, false);
		var crystal = new Material(focus[2]) { name = "Relay crystal" };
		var active = new Color(0.18f, 0.91f, 0.77f);
		crystal.color = lit ? active : InactiveCrystal;
		crystal.SetColor("_EmissionColor", lit ? active * 1.2f : Color.black);
		return RelayFinishes[index] = [focus[0], focus[1], crystal, crystal];
	}

	internal static Material[] Finish(int tier, bool lit)
	{
		// Example: tier 3 lit gives (3 - 1) * 2 + 1 = 5.
		var index = (tier - 1) * 2 + (lit ? 1 : 0);
		return Finishes[index] ??= Create(tier, lit);
	}

	private static Material[] Create(int tier, bool lit)
	{
		var template = PrefabManager.Instance.GetPrefab("Bronze")
			.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
		Material Surface(string name, Color color, float metal)
		{
			var result = new Material(template) { name = name };
			result.color = color;
			result.mainTexture = Texture2D.whiteTexture;
			result.SetFloat("_Metallic", metal);
			return result;
		}

		var backing = Surface("Carved heartwood", new Color(.34f, .17f, .075f), .03f);
		// Tiers 1 and 2 keep the heartwood backing; tier 2 differs from tier 1 only in edge and
		// crystal color.
		if (tier == 3) backing = Surface("Black metal shell", new Color(.13f, .17f, .19f), .78f);
		if (tier == 4) backing = Surface("Hewn grausten", new Color(.56f, .53f, .56f), .04f);

		var edge = tier >= 2
			? Surface("Forged iron", new Color(.31f, .34f, .32f), .65f)
			: Surface("Resin binding", new Color(.55f, .32f, .13f), .08f);
		if (tier == 3) edge = Surface("Burnished black metal", new Color(.28f, .35f, .43f), .72f);
		if (tier == 4) edge = Surface("Chiseled stone edge", new Color(.34f, .32f, .37f), .1f);

		var color = tier == 4 ? new Color(.74f, .32f, 1f)
			: tier == 3 ? new Color(.12f, .43f, 1f)
			: tier == 2 ? new Color(.22f, .95f, .34f)
			: new Color(1f, .54f, .12f);
		var crystal = Surface("Set shard", lit ? color : InactiveCrystal, .18f);
		crystal.EnableKeyword("_EMISSION");
		crystal.SetColor("_EmissionColor", lit ? color * .9f : Color.black);
		return [backing, edge, crystal, crystal];
	}
}
