// Stand-in for Android's system service lookup of the hardware and download parts (Context.GetSystemService).
namespace Android.Content
{
    public abstract partial class Context
    {
        partial void GetOtherSystemService(string name, ref Java.Lang.Object service)
        {
            switch (name)
            {
                case UsbService:
                    service = Android.Hardware.Usb.UsbManager.Instance;
                    break;
                case DownloadService:
                    service = Android.App.DownloadManager.Instance;
                    break;
            }
        }
    }
}
