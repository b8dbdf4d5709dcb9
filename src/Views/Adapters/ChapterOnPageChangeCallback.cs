/*
 * Re-raises ViewPager2 page callbacks as C# events: PageSelected with the new position, and
 * SamePageSelected when a drag returns to idle with no page selected in between.
 */
using System;
using AndroidX.ViewPager2.Widget;

namespace Babel.Android.Views.Adapters
{
	public class ChapterOnPageChangeCallback : ViewPager2.OnPageChangeCallback
	{
		public event EventHandler<int> PageSelected;
		public event EventHandler SamePageSelected;

		private bool samePageSelected = false;

		public override void OnPageSelected(int position)
		{
			base.OnPageSelected(position);
			samePageSelected = false;
			PageSelected?.Invoke(this, position);
		}

		public override void OnPageScrollStateChanged(int state)
		{ 
			base.OnPageScrollStateChanged(state);
			switch (state)
			{
				case ViewPager2.ScrollStateDragging:
					// Set on drag and cleared by OnPageSelected, so only a drag that settles back
					// on the same page fires SamePageSelected.
					samePageSelected = true;
					break;
				case ViewPager2.ScrollStateIdle:
					if (samePageSelected)
					{ 
						samePageSelected = false;
						SamePageSelected?.Invoke(this, EventArgs.Empty);
					}
					break;
				default: break;
			}
		}
	}
}
