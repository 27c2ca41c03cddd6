// Stand-in for the NModbus4 package, namespace Modbus.Device (not served here; written from
// BelreVex's callers, not the maker's code): ModbusIpMaster.CreateIp(TcpClient) gives a Modbus TCP
// master (stubs/ModbusTcp) whose Transport timeouts are the socket's.
using System.Net.Sockets;
using BelreVex.Stubs.ModbusTcp;

namespace Modbus.Device
{
    public interface IModbusMaster
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    /// <summary>Read/write timeouts (ms) of the master's TCP connection.</summary>
    public class ModbusTransport
    {
        private readonly TcpClient client;
        internal ModbusTransport(TcpClient client) { this.client = client; }

        public int ReadTimeout
        {
            get { return client.ReceiveTimeout; }
            set { client.ReceiveTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return client.SendTimeout; }
            set { client.SendTimeout = value; }
        }
    }

    public class ModbusIpMaster : IModbusMaster
    {
        private readonly ModbusTcpLink link;

        private ModbusIpMaster(TcpClient client)
        {
            link = new ModbusTcpLink(client);
            Transport = new ModbusTransport(client);
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(tcpClient);
        }

        public ModbusTransport Transport { get; }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return link.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);
        }
    }
}
