using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// A long list shown by a small pool of cards (UIRecycleGrid), set up the way the list pages do it
// (BackpackPage's weapon list): AllItemCount, one card per pool slot added with AddChild, and
// onDragChangeItem filling a card for an entry, or refusing one past the end of the data.
public class RecycleListTests
{
	[Fact]
	public void ScrollingHandsEachCardTheEntryOfItsCellAndHidesCardsPastTheEnd()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "recycle-tests");

		List<string> data = Enumerable.Range(0, 9).Select(i => "w" + i).ToList();
		UIPanel panel = null;
		UIRecycleGrid grid = null;
		EngineHost.Build(() =>
		{
			GameObject view = new GameObject("ScrollView");
			panel = view.AddComponent<UIPanel>();
			view.AddComponent<UIRecycleScrollView>().movement = UIScrollView.Movement.Vertical;
			GameObject gridObj = new GameObject("Grid");
			gridObj.transform.parent = view.transform;
			grid = gridObj.AddComponent<UIRecycleGrid>();
			grid.maxPerLine = 2;
			grid.cellWidth = 100f;
			grid.cellHeight = 100f;
		});

		// Nine entries, a pool of six cards (three lines of two), each filled with its entry.
		grid.AllItemCount = data.Count;
		for (int i = 0; i < 6; i++)
		{
			GameObject card = new GameObject("Card" + i);
			card.AddComponent<UILabel>().text = data[i];
			grid.AddChild(card.transform);
		}
		grid.onDragChangeItem = (index, item) =>
		{
			if (index > data.Count - 1)
				return false;
			item.gameObject.SetActive(true);
			item.GetComponent<UILabel>().text = data[index];
			return true;
		};
		grid.Reposition();
		EngineHost.Step();

		// Scrolled two lines down: the last three lines (entries 4 to 9) are in the pool; entry 9
		// does not exist, so its card is hidden.
		panel.clipOffset = new Vector2(0f, -200f);
		EngineHost.Step();
		AssertShows(grid, "w4", "w5", "w6", "w7", "w8");
		Assert.False(grid.GetChildList(true).Single(c => c.index == 9).gameObject.activeSelf);

		// Scrolling past the end keeps the last lines; back at the top the first six show again.
		panel.clipOffset = new Vector2(0f, -900f);
		EngineHost.Step();
		AssertShows(grid, "w4", "w5", "w6", "w7", "w8");
		panel.clipOffset = Vector2.zero;
		EngineHost.Step();
		AssertShows(grid, "w0", "w1", "w2", "w3", "w4", "w5");
	}

	// The shown cards hold the listed entries, each in the cell of its entry (two a line, lines going down).
	static void AssertShows(UIRecycleGrid grid, params string[] expected)
	{
		List<UIRecycleScrollViewItem> shown = grid.GetChildList(false).OrderBy(c => c.index).ToList();
		Assert.Equal(expected, shown.Select(c => c.GetComponent<UILabel>().text));
		foreach (UIRecycleScrollViewItem c in shown)
		{
			Assert.Equal("w" + c.index, c.GetComponent<UILabel>().text);
			Assert.Equal(new Vector3(100f * (c.index % 2), -100f * (c.index / 2), 0f), c.transform.localPosition);
		}
	}
}
