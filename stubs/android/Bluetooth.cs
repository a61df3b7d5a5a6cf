// A stand-in for the Android platform, for running the app here: Bluetooth, whose paired printers listen on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using Java.Util;

namespace Android.Bluetooth;

public class BluetoothManager(Device device) : Java.Lang.Object
{
    public BluetoothAdapter Adapter => device.Bluetooth == "none" ? null : new BluetoothAdapter(device);
}

public class BluetoothAdapter(Device device)
{
    public bool IsEnabled => device.Bluetooth == "on";
    public ICollection<BluetoothDevice> BondedDevices => device.NeedConnect().Paired.Select(p => GetRemoteDevice(p.Address)).ToList();
    public BluetoothDevice GetRemoteDevice(string address) => new(device, address);
    public void CancelDiscovery() { }
}

public class BluetoothDevice(Device device, string address)
{
    internal (string Name, string Address, int Port) Pairing => device.Paired.FirstOrDefault(p => p.Address == address);
    public string Name => Pairing.Name;
    public string Address => address;
    /// <summary>
    /// The UUID is ignored here: the socket connects over TCP to the port given when pairing, where
    /// Android opens an RFCOMM channel to the service with that UUID.
    /// </summary>
    public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new(device, this);
}

public class BluetoothSocket(Device device, BluetoothDevice remote) : IDisposable
{
    readonly TcpClient _tcp = new();
    public Stream OutputStream => _tcp.GetStream();

    public void Connect()
    {
        device.NeedConnect();
        try { _tcp.Connect(IPAddress.Loopback, remote.Pairing.Port); }
        catch (SocketException e) { throw new Java.IO.IOException("read failed, socket might closed or timeout: " + e.Message); }
    }

    public void Close() => _tcp.Close();
    public void Dispose() => _tcp.Dispose();
}
