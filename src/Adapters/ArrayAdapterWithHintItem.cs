/*
 * String spinner adapter that treats the entry at position 0 as a hint: it cannot be selected and
 * is drawn gray in the drop-down, while every other entry is drawn black.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
	class ArrayAdapterWithHintItem : ArrayAdapter<string>
	{
		public ArrayAdapterWithHintItem(Context context, int textViewResourceId) : base(context, textViewResourceId)
		{
		}

		public ArrayAdapterWithHintItem(Context context, int textViewResourceId, List<string> objects) : base(context, textViewResourceId, objects)
		{
		}

		/// <summary>
		/// Disabling position 0 keeps the hint from being chosen in the drop-down; every other
		/// position is enabled.
		/// </summary>
		public override bool IsEnabled(int position)
		{
			if (position == 0)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		public override View GetDropDownView(int position, View convertView, ViewGroup parent)
		{
			View view = base.GetDropDownView(position, convertView, parent);
			// The cast requires the item layout passed as textViewResourceId to be a TextView.
			TextView tv = (TextView)view;
			if (position == 0)
			{
				tv.SetTextColor(Android.Graphics.Color.Gray);
			}
			else
			{
				tv.SetTextColor(Android.Graphics.Color.Black);
			}
			return view;
		}
	}
}
