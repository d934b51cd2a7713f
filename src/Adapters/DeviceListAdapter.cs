/*
 * Shows an array of `Device` entries as rows of a RecyclerView. `OnCreateViewHolder` inflates one
 * row layout per holder, and `OnBindViewHolder` hands the device at that position to
 * `ApplyChangesToView`. `ApplyChangesToView` picks the texts by case: a SPORTident device (with a
 * separate SIM case), a device known only by its USB handle, or neither. `UpdateDeviceList`
 * replaces the backing array and notifies the view. Each row's configure button stores its row
 * index in `Tag`, so the click handler can map a click back to the device in the current array and
 * raise `ChangeDeviceConfigurationClicked`.
 */
using System;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using MiniReader.Helpers;
using MiniReader.Services;
using static MiniReader.Services.Background.CommunicationExtension;


namespace MiniReader.Adapters
{
    public class DeviceListAdapter : RecyclerView.Adapter
    {
        private const bool SHOW_CONFIGURE_STATION_BUTTON = false;

        public event EventHandler<Device> ChangeDeviceConfigurationClicked;

        /// <summary>
        /// Backing array for the list. `ItemCount` reads its length, and positions stored in button
        /// tags index into it, so replacing the array changes which device a stored index points
        /// at.
        /// </summary>
        private Device[] _deviceList = new Device[0];

        private class DeviceListViewHolder : RecyclerView.ViewHolder
        {
            public DeviceListViewHolder(View itemView) : base(itemView)
            {

            }
        }

        /// <summary>
        /// Keeps a reference to the given array, so it must not be null: `ItemCount` reads its
        /// `Length`.
        /// </summary>
        public DeviceListAdapter(Device[] deviceList) => _deviceList = deviceList;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // `attachToRoot` is false because the RecyclerView attaches the row itself; the parent
            // is passed only so its layout parameters apply.
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.DeviceItem, parent, false);
            var vh = new DeviceListViewHolder(itemView);
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Holders only come from `OnCreateViewHolder`, so this cast yields a
            // `DeviceListViewHolder`.
            var deviceListViewHolder = holder as DeviceListViewHolder;

            ApplyChangesToView(_deviceList[position], position, deviceListViewHolder.ItemView);
        }

        public override int ItemCount => _deviceList.Length;

        /// <summary>
        /// First notifies with an empty array so the view drops every row, then installs the new
        /// array and reports rows 0 to `Length-1` as changed.
        /// </summary>
        public void UpdateDeviceList(Device[] deviceList)
        {
            _deviceList = new Device[0];

            base.NotifyDataSetChanged();

            _deviceList = deviceList;

            base.NotifyItemRangeChanged(0, deviceList.Length);
        }

        /// <summary>
        /// With a SPORTident device, the name and serial come from it. For the SIM family, the two
        /// labels become "Protocol" and "Radio channel" and show the protocol and channel names.
        /// Otherwise the mode text is shown, for example "Mode (Autosend)", along with the code
        /// number and firmware. A USB-only device shows a name, serial and connection state. With
        /// neither, only the name "Failed to connect" is filled.
        /// </summary>
        private void ApplyChangesToView(Device device, int index, View convertView)
        {
            var deviceName = string.Empty;
            var serialNumber = string.Empty;
            var deviceMode = string.Empty;
            var deviceCode = string.Empty;
            var deviceFirmware = string.Empty;

            // Resource labels are the defaults; only the SIM branch replaces them.
            var labelCodeNumber = convertView.Resources.GetString(Resource.String.device_misc1_label);
            var labelFirmware = convertView.Resources.GetString(Resource.String.device_misc2_label);

            if (device.SportidentDevice != null)
            {
                deviceName = device.SportidentDevice.Product.ProductString;
                serialNumber = device.SportidentDevice.SerialNumber;

                if (device.SportidentDevice.Product.ProductFamily == SPORTident.Communication.ProductFamily.SIM)
                {
                    labelCodeNumber = "Protocol";
                    deviceCode = SportidentHelper.GetSrrProtocolName(device.SportidentDevice.SimSrrUseModD3Protocol);
                    labelFirmware = "Radio channel";
                    deviceFirmware = SportidentHelper.GetChannelName(device.SportidentDevice.SimSrrChannel);
                }
                else
                {
                    deviceMode = device.SportidentDevice.OperatingMode.ToString() +
                                 (device.SportidentDevice.AutoSendMode ? " (Autosend)" : "");
                    deviceCode = device.SportidentDevice.CodeNumber.ToString();
                    deviceFirmware = device.SportidentDevice.FirmwareVersion;
                }
            }
            else if (device.UsbDevice != null)
            {
                deviceName = DeviceManager.GetProductName(device.UsbDevice);
                serialNumber = DeviceManager.GetSerialNumber(device.UsbDevice);

                if (device.SetupState == CommunicationWrapper.SetupState.Connecting)
                    deviceMode = "Connecting ...";
                else
                    deviceMode = "Failed to connect";
            }
            else
            {
                deviceName = "Failed to connect";
            }


            var tv_deviceName = convertView.FindViewById<TextView>(Resource.Id.device_name);
            var tv_serialNumber = convertView.FindViewById<TextView>(Resource.Id.device_serialnumber);
            var tv_deviceMode = convertView.FindViewById<TextView>(Resource.Id.device_mode);
            var tv_labelCodeNumber = convertView.FindViewById<TextView>(Resource.Id.device_code_number_label);
            var tv_deviceCode = convertView.FindViewById<TextView>(Resource.Id.device_code_number);
            var tv_labelDeviceCode = convertView.FindViewById<TextView>(Resource.Id.device_code_label);
            var tv_labelFirmware = convertView.FindViewById<TextView>(Resource.Id.device_firmware_label);
            var tv_firmware = convertView.FindViewById<TextView>(Resource.Id.device_firmware);
            var btn_configure = convertView.FindViewById<Button>(Resource.Id.btn_configureStation);

            tv_deviceName.Text = deviceName;
            tv_serialNumber.Text = serialNumber;
            tv_deviceMode.Text = deviceMode;

            tv_serialNumber.Text = serialNumber;
            tv_labelCodeNumber.Text = labelCodeNumber;
            tv_labelFirmware.Text = labelFirmware;

            tv_deviceCode.Text = deviceCode;
            tv_firmware.Text = deviceFirmware;

            // An empty value hides its label. A USB-only device leaves both code and firmware
            // empty, so both labels are hidden.
            tv_labelDeviceCode.Visibility = deviceCode == string.Empty ? ViewStates.Gone : ViewStates.Visible;
            tv_labelFirmware.Visibility = deviceFirmware == string.Empty ? ViewStates.Gone : ViewStates.Visible;

            // The button is hidden, but its `Tag` still receives the bound position for the click
            // handler.
            btn_configure.Visibility = ViewStates.Gone;
            btn_configure.Tag = index;
            btn_configure.Click += _btn_configureStation_Click;
        }

        /// <summary>
        /// Reads the position from the button's `Tag` and looks it up in the array held at click
        /// time.
        /// </summary>
        private void _btn_configureStation_Click(object sender, EventArgs e)
        {
            var btn = (Button)sender;
            var index = (int)btn.Tag;

            ChangeDeviceConfigurationClicked(this, _deviceList[index]);
        }

    }
}
