using STPSendLibrary;
using SingleTouchAPITestClient;
using System;
using System.IO;
using Xunit;

namespace STPSendLibrary.Tests
{
    public class PayEventTests
    {
        private const string ABN = "53004085616";

        /// <summary>
        /// An STPSend as a payroll program sets it up, with a token cache file of its own.
        /// </summary>
        internal static STPSend Init(string apiEndPoint = "http://127.0.0.1:9/api/STPEvent", string policy = "B2C_1_signin", bool accepted = true,
            bool useProxy = false, string proxyAddress = "", string proxyPort = "", string cachePath = null)
        {
            STPSend stp = new STPSend();
            string error = "";
            Assert.True(stp.SingleTouchInit(apiEndPoint, new[] { "https://payroll.onmicrosoft.com/stp/write openid" }, "client-id", "payroll.onmicrosoft.com", "payroll", policy,
                accepted, "Jane Citizen", useProxy, "", "", proxyAddress, proxyPort, cachePath ?? Path.GetTempFileName(), ref error), error);
            return stp;
        }

        [Fact]
        public void QueuesPayEventWithEmployeeAndWageAmounts()
        {
            STPSend stp = Init();
            string error = "";
            Assert.True(stp.SingleTouchAddPayEvent(ABN, "Acme Pty Ltd", "001", "BMS1", "G1", 5000m, 1000m, "PROD", new DateTime(2026, 12, 1), new DateTime(2026, 12, 2), "TRX1", false, false, true, "Jane Citizen", ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeePayment(ABN, "E1", "123456782", "", "Smith", "John", "", new DateTime(1990, 1, 1), null, null,
                "1 Main St", "", "Sydney", "NSW", "2000", "au", "john@example.com", "0400000000", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E1", 2500m, 500m, 0m, 0m, 0m, 0m, 0m, 0m, ref error), error);

            STPEventViewModel payEvent = Assert.Single(stp.STPEvents);
            Assert.Equal("Acme Pty Ltd", payEvent.OrgName);
            Assert.Equal(5000, payEvent.EmployerPeriodW1);
            STPEventEmpViewModel employee = Assert.Single(payEvent.EventRecords);
            Assert.Equal("Smith", employee.PayeeFamilyName);
            Assert.Equal(2500, employee.PayeeGrossPayments);
            Assert.Equal(500, employee.PayeeTotalINBPAYGWAmount);
        }
    }
}
