// Stands in for Mono.Android's Android.OS.ParcelFileDescriptor: the descriptor of an established VPN interface;
// closing it takes the interface down.
namespace Android.OS;

public class ParcelFileDescriptor : Java.Lang.Object
{
    internal ParcelFileDescriptor(int fd) => Fd = fd;

    public int Fd { get; }

    public void Close()
    {
        if (HostDevice.Vpn?.Fd == Fd) HostDevice.Vpn = null;
    }
}
