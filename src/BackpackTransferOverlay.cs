/*
 * Draws translucent pending-delivery markers over the cells of an inventory grid. Draw receives
 * the current pending moves, groups the incoming ones by destination cell, and keeps one Slot per
 * cell in a dictionary, creating, updating or removing Slots so that only cells with incoming
 * items show a marker. Dispose tears down every marker.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneStorage;

internal sealed class BackpackTransferOverlay
{
	/// <summary>
	/// Reads the grid's private cell list, which holds the InventoryElement objects the markers
	/// attach to.
	/// </summary>
	private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>>
		Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

	private readonly InventoryGrid grid;
	private readonly Dictionary<InventoryElement, Slot> displayed = new();

	internal BackpackTransferOverlay(InventoryGrid grid)
	{
		this.grid = grid;
	}

	internal void Draw(IReadOnlyList<PendingMoveView> transfers)
	{
		// Skips all work when nothing is shown and nothing is pending.
		if (displayed.Count == 0 && transfers.Count == 0) return;
		var incoming = transfers.Where(t => t.Incoming > 0 && t.Item != null).ToLookup(t => t.Destination);
		var cells = Elements(grid);
		// Iterates a copy because entries are removed while looping; a slot goes when its cell was
		// destroyed, left the grid, or no longer has an incoming move.
		foreach (var pair in displayed.ToArray())
			if (!pair.Key || !cells.Contains(pair.Key) || !incoming.Contains(pair.Key.Position))
			{
				pair.Value.Remove();
				displayed.Remove(pair.Key);
			}
		if (incoming.Count == 0) return;
		var inventory = Player.m_localPlayer.GetInventory();
		foreach (var cell in cells)
		{
			var position = cell.Position;
			if (!incoming.Contains(position)) continue;
			// Several moves may target one cell: the icon comes from the first and the amounts are
			// summed, so moves of 3 and 5 show "+8".
			var transfer = incoming[position];
			var source = transfer.First();
			if (!displayed.TryGetValue(cell, out var slot))
				displayed[cell] = slot = new(cell);
			slot.Draw(source.Item.GetIcon(), transfer.Sum(t => t.Incoming), inventory.GetItemAt(position.x, position.y) != null);
		}
	}

	internal void Dispose()
	{
		foreach (var slot in displayed.Values) slot.Remove();
		displayed.Clear();
	}

	private sealed class Slot
	{
		private readonly RectTransform root;
		private readonly Image icon;
		private readonly TMP_Text quantity;

		internal Slot(InventoryElement cell)
		{
			var view = new GameObject("Runebound pending delivery",
				typeof(RectTransform), typeof(CanvasGroup));
			root = (RectTransform)view.transform;
			root.SetParent(cell.transform, false);
			root.anchorMin = Vector2.zero;
			root.anchorMax = Vector2.one;
			root.offsetMin = root.offsetMax = Vector2.zero;
			var canvas = view.GetComponent<CanvasGroup>();
			canvas.interactable = false;
			canvas.blocksRaycasts = false;

			icon = new GameObject("Pending item",
				typeof(RectTransform), typeof(Image)).GetComponent<Image>();
			icon.transform.SetParent(root, false);
			icon.preserveAspect = true;
			icon.raycastTarget = false;
			icon.color = new(1f, 1f, 1f, .5f);

			// Cloned from the cell's own amount label so font and style match; auto-sizing is
			// capped at that label's size.
			quantity = Object.Instantiate(cell.m_amount, root, false);
			quantity.gameObject.SetActive(true);
			quantity.enabled = true;
			quantity.raycastTarget = false;
			quantity.color = new(1f, .84f, .49f);
			quantity.enableAutoSizing = true;
			quantity.fontSizeMin = 9;
			quantity.fontSizeMax = cell.m_amount.fontSize;
		}

		internal void Draw(Sprite sprite, int amount, bool occupied)
		{
			icon.sprite = sprite;
			var ir = icon.rectTransform;
			// On an occupied cell the icon shrinks to the top-left corner with the amount beside
			// it, leaving the existing item visible; on an empty cell it fills most of the slot
			// with the amount at bottom right.
			ir.anchorMin = occupied ? new(.04f, .6f) : new(.1f, .1f);
			ir.anchorMax = occupied ? new(.38f, .94f) : new(.9f, .9f);
			ir.offsetMin = ir.offsetMax = Vector2.zero;
			var qr = quantity.rectTransform;
			qr.anchorMin = occupied ? new(.36f, .6f) : new(.04f, .03f);
			qr.anchorMax = occupied ? new(.96f, .96f) : new(.96f, .4f);
			qr.offsetMin = qr.offsetMax = Vector2.zero;
			quantity.alignment = occupied ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.BottomRight;
			quantity.text = "+" + amount;
		}

		internal void Remove()
		{
			if (!root) return;
			// Deactivated first because Destroy only takes effect at the end of the frame.
			root.gameObject.SetActive(false);
			Object.Destroy(root.gameObject);
		}
	}
}
