// Stand-in for the NModbus package (not served here; written from BelreVex's callers, not the maker's
// code): ModbusFactory.CreateMaster(TcpClient) gives a Modbus TCP master (stubs/ModbusTcp).
using System.Net.Sockets;
using BelreVex.Stubs.ModbusTcp;

namespace NModbus
{
    public interface IModbusMaster
    {
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client)
        {
            return new TcpMaster(new ModbusTcpLink(client));
        }

        private sealed class TcpMaster : IModbusMaster
        {
            private readonly ModbusTcpLink link;
            public TcpMaster(ModbusTcpLink link) { this.link = link; }

            public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            {
                return link.ReadCoils(slaveAddress, startAddress, numberOfPoints);
            }
        }
    }
}
