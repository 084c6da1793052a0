/*
 * Highlights one storage chest at a time for 20 seconds, adding a minimap pin and reporting its
 * distance when shown. Show replaces any previous marker; Tick, called repeatedly, re-highlights
 * the loaded chest piece and removes the marker once it expires or the player or scene is gone.
 */
using UnityEngine;

namespace RuneStorage;

internal static class ChestMarker
{
	private static ZDOID chest;
	private static Minimap.PinData pin;
	private static Minimap map;
	private static float expires;
	private static float highlightAt;

	internal static void Show(ZDOID id, Vector3 position, string label)
	{
		Clear();
		chest = id;
		expires = Time.unscaledTime + 20;
		highlightAt = 0;
		map = Minimap.instance;
		if (map)
			pin = map.AddPin(position, Minimap.PinType.Icon3, label, false, false);
		var distance = Vector3.Distance(position, Player.m_localPlayer.transform.position);
		Player.m_localPlayer.Message(MessageHud.MessageType.Center,
			$"{label} highlighted, {distance:0} m away.");
	}

	internal static void Tick()
	{
		if (chest == ZDOID.None) return;
		if (!Player.m_localPlayer || !ZNetScene.instance || Time.unscaledTime >= expires)
		{
			Clear();
			return;
		}
		// Throttles highlight calls to one per 0.15 s.
		if (Time.unscaledTime < highlightAt) return;
		highlightAt = Time.unscaledTime + .15f;
		var instance = ZNetScene.instance.FindInstance(chest);
		if (instance && instance.TryGetComponent(out WearNTear wear))
			wear.Highlight();
	}

	private static void Clear()
	{
		if (map && pin != null) map.RemovePin(pin);
		pin = null;
		map = null;
		chest = ZDOID.None;
	}
}
