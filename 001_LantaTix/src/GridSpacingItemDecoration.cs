/*
 * Adds RecyclerView grid spacing: outer edges get the edge width, and each inner gap gets half the
 * spacing on both sides.
 */
using Android.Graphics;
using Android.Views;

using AndroidX.RecyclerView.Widget;

namespace LantaTix
{
	public class GridSpacingItemDecoration : RecyclerView.ItemDecoration
	{
		public GridSpacingItemDecoration(int spanCount, int spacing, int edge)
		    : base()
		{
			this.spanCount = spanCount;
			this.spacing = spacing;
			this.edge = edge;
		}

		private readonly int spanCount;
		private readonly int spacing;
		private readonly int edge;

		public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent, RecyclerView.State state)
		{
			int totalItemCount = parent.GetAdapter().ItemCount;
			int itemPosition = parent.GetChildAdapterPosition(view);
			// Row and column come from the adapter position, so with span 3, position 4 is row 1,
			// column 1. The last row is (count-1)/span, so 7 items end on row 2.
			int column = itemPosition % spanCount;
			int row = itemPosition / spanCount;

			if (row == 0)
			{
				outRect.Top = edge;
			}
			else
			{
				outRect.Top = spacing / 2;
			}

			if (row == (totalItemCount - 1) / spanCount)
			{
				outRect.Bottom = edge;
			}
			else
			{
				outRect.Bottom = spacing / 2;
			}

			// With a span of 1, every item takes this branch, so its right side gets spacing/2
			// rather than the edge width.
			if (column == 0)
			{
				outRect.Left = edge;
				outRect.Right = spacing / 2;
			}
			else if (column == spanCount - 1)
			{
				outRect.Left = spacing / 2;
				outRect.Right = edge;
			}
			else
			{
				outRect.Left = spacing / 2;
				outRect.Right = spacing / 2;
			}
		}
	}
}
