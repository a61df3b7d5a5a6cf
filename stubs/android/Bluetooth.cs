// A stand-in for the Android platform, for running the app here: Bluetooth.
using Java.Util;

namespace Android.Bluetooth
{
    public class BluetoothManager(Device device) : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => null;
    }

    public class BluetoothAdapter
    {
        public bool IsEnabled => false;
        public ICollection<BluetoothDevice> BondedDevices => new List<BluetoothDevice>();
        public BluetoothDevice GetRemoteDevice(string address) => null;
        public void CancelDiscovery() { }
    }

    public class BluetoothDevice
    {
        public string Name => null;
        public string Address => null;
        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => null;
    }

    public class BluetoothSocket : IDisposable
    {
        public Stream OutputStream => null;
        public void Connect() { }
        public void Close() { }
        public void Dispose() { }
    }
}
