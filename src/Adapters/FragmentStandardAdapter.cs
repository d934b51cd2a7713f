/*
 * Pager adapter over fragments and titles added through AddFragment. The two lists stay aligned by
 * index because AddFragment appends to both, and GetItem returns the stored fragment instance
 * rather than creating one.
 */
using Android.Support.V4.App;
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
	class FragmentStandardAdapter : FragmentPagerAdapter
	{
		List<Fragment> _fragments = new List<Fragment>();
		List<string> _fragmentTitles = new List<string>();

		public FragmentStandardAdapter(FragmentManager fm) : base(fm) { }

		public void AddFragment(Fragment fragment, string title)
		{
			_fragments.Add(fragment);
			_fragmentTitles.Add(title);
		}

		public override Fragment GetItem(int position)
		{
			return _fragments[position];
		}

		public override int Count => _fragments.Count;

		public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
		{
			return new Java.Lang.String(_fragmentTitles[position]);
		}
	}
}
