/*
 * Shows a list of Bluetooth devices, one row per device, each row giving the device name and, in a
 * second text, its address followed by its bond state. The row count follows DataList, and rows
 * have no click handling here.
 */
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    public class ListPrinterAdapter : BaseAdapter
    {
        private readonly LayoutInflater _inflater;
        public ListPrinterAdapter(LayoutInflater inflater, List<Android.Bluetooth.BluetoothDevice> dataList)
        {
            this._inflater = inflater;
            DataList = dataList;
        }

        protected List<Android.Bluetooth.BluetoothDevice> DataList { get; set; }

        public override View GetView(int groupPosition, View convertView, ViewGroup parent)
        {
            var view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.list_item_printer, null);
            }
            try
            {
                view.FindViewById<TextView>(Resource.Id.textViewAdress).Text = DataList[groupPosition].Name;
                // BondState is turned into text by its enum name, so a paired device shows the
                // address then "Bonded".
                view.FindViewById<TextView>(Resource.Id.textViewName).Text = DataList[groupPosition].Address + " " + DataList[groupPosition].BondState.ToString();
            }
            catch { }
            return view;
        }

        public override int Count
        {
            get { return DataList.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }
    }
}
