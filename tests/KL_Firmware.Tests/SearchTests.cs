/*
 * Runs device search and raw register access against the device program behind one shared Line,
 * which xUnit builds once for the whole class through IClassFixture. It checks what FindDevice and
 * ReadMas report for the KL and BKU, that a silent address gives a time-out both as a result and
 * through the static ErrorCallback, and that exception answers come back as error codes. Two tests
 * need no line: the port list and the legend window.
 */
using System.Linq;
using System.Windows.Forms;
using Common;
using Enums;
using KL;
using KL_Firmware.Common;
using KL_Firmware.Models;
using Xunit;

namespace KL_Firmware.Tests
{
    public class SearchTests : IClassFixture<Line>
    {
        private readonly Line _line;

        public SearchTests(Line line) => _line = line;

        [Fact]
        public void PortListStartsWithPlaceholderAndNumbersByPosition()
        {
            var ports = CommonFunctions.GetPorts().ToList();

            Assert.Equal("Не подключен", ports[0].Name);
            // Ids follow list position, so the placeholder is 0.
            Assert.Equal(Enumerable.Range(0, ports.Count), ports.Select(port => port.Id));
        }

        [Fact]
        public void SearchFindsKlWithItsMasAndBku()
        {
            // FindDevice returns a Kl or a Bku depending on what answers at the address, and null
            // where nothing does, as at address 3 below.
            var kl = Assert.IsType<Kl>(CommonFunctions.FindDevice(_line.Modbus, 1));
            Assert.Equal(ModbusError.None, kl.ReadMas(_line.Modbus));
            var bku = Assert.IsType<Bku>(CommonFunctions.FindDevice(_line.Modbus, 5));

            Assert.Equal((100, 12, 3), (kl.Type, kl.Version, kl.LoaderVersion));
            Assert.Equal(new[] {1, 2, 3, 4, 6}, kl.PresentMas);
            Assert.Equal(CommonTypes.Mkv2Type, kl.GetMaType(3));
            Assert.Equal(4, kl.MaStates[4]);
            Assert.Equal((60, 5, 2), (bku.Type, bku.Version, bku.LoaderVersion));
            Assert.Null(CommonFunctions.FindDevice(_line.Modbus, 3));
        }

        [Fact]
        public void TimeOutIsReportedAndCalledBack()
        {
            ModbusErrorEventArgs reported = null;
            // ErrorCallback is static and shared with the other tests, so the one Line installed
            // is saved and put back in finally whatever the assertions do.
            var callback = ModbusHelper.ErrorCallback;
            ModbusHelper.ErrorCallback = (sender, e) => reported = e;
            try
            {
                // Nothing answers at address 9, so the read ends in a time-out, returned as a null
                // result with an error code.
                var (result, error) = _line.Modbus.ReadRegisters(9, 976, 2);

                Assert.Null(result);
                Assert.Equal(ModbusError.TimeOut, error);
                Assert.Equal((ModbusError.TimeOut, (byte) 9), (reported.Error, reported.Address));
            }
            finally
            {
                ModbusHelper.ErrorCallback = callback;
            }
        }

        [Fact]
        public void ExceptionAnswerGivesItsCode()
        {
            // The device program answers both requests with an exception, and these helpers return
            // its code instead of throwing.
            Assert.Equal(ModbusError.IllegalDataValue, _line.Modbus.ReadRegisters(1, 10000, 126).Item2);
            Assert.Equal(ModbusError.IllegalDataValue, _line.Modbus.WriteRegisters(1, 30000, new ushort[124]));
        }

        [Fact]
        public void LegendWindowOpens()
        {
            using (var legend = new LegendWindow())
            {
                legend.Show();
                // DoEvents lets the form handle the messages Show posts before Visible and Text
                // are read.
                Application.DoEvents();

                Assert.True(legend.Visible);
                Assert.Equal("Легенда графического отображения", legend.Text);
            }
        }
    }
}
