/*
 * Runs an in-process HTTP gateway once per test class and sends STPSend queues to it.
 * GatewayFixture starts the app and exposes the address it actually bound, and SendTests builds
 * the event endpoint from it. Each test checks the returned status text and what is left in
 * STPEvents. The cases are success, a refused declaration, a gateway rejection, an unreachable
 * endpoint and a proxied send.
 */
using Microsoft.AspNetCore.Builder;
using StpGateway;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace STPSendLibrary.Tests
{
    /// <summary>
    /// The gateway stand-in, started in-process on a free loopback port.
    /// </summary>
    public class GatewayFixture : IAsyncLifetime
    {
        private WebApplication App;

        public Uri Address { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port, so the real address is only known after
            // StartAsync, which is why Address is read from App.Urls afterwards.
            this.App = Gateway.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await this.App.StartAsync();
            this.Address = new Uri(this.App.Urls.First());
        }

        public async Task DisposeAsync()
        {
            await this.App.DisposeAsync();
        }
    }

    /// <summary>
    /// xUnit creates one GatewayFixture for all tests in this class, so they share one running
    /// gateway.
    /// </summary>
    public class SendTests : IClassFixture<GatewayFixture>
    {
        private readonly string ApiEndPoint;
        private readonly GatewayFixture Gateway;

        public SendTests(GatewayFixture gateway)
        {
            this.Gateway = gateway;
            // The leading slash makes the path absolute, replacing any path on the base address.
            this.ApiEndPoint = new Uri(gateway.Address, "/api/STPEvent").ToString();
        }

        private static STPSend QueueTwoEmployees(STPSend stp)
        {
            string error = "";
            // Steps are joined with && so the first failure stops the chain and its error text
            // becomes the assertion message.
            Assert.True(PayEventTests.QueueEvent(stp, "Acme Pty Ltd", 7000m, ref error)
                && PayEventTests.QueueEmployee(stp, PayEventTests.ABN, "E1", "Smith", ref error)
                && PayEventTests.QueueEmployee(stp, PayEventTests.ABN, "E2", "Jones", ref error)
                && stp.SingleTouchAddPayEventEmployeeWageAmounts(PayEventTests.ABN, "E1", 4000m, 800m, 0m, 0m, 0m, 0m, 0m, 0m, ref error)
                && stp.SingleTouchAddPayEventEmployeeWageAmounts(PayEventTests.ABN, "E2", 3000.5m, 600m, 0m, 0m, 0m, 0m, 0m, 0m, ref error), error);
            return stp;
        }

        [Fact]
        public async Task SendPostsTheQueueWithTheTokenAndReturnsTheGatewayLog()
        {
            STPSend stp = QueueTwoEmployees(PayEventTests.Init(this.ApiEndPoint));
            Assert.True(await stp.MySingleTouchSendMessage(), stp.SendString());
            Assert.StartsWith("Status: Success", stp.SendString());
            // The expected totals are the sums of the two employees' amounts, 4000 + 3000.5 =
            // 7000.50 and 800 + 600 = 1400.00, not the 7000 given to QueueEvent.
            Assert.Contains("Event for ABN 53004085616 (Acme Pty Ltd) accepted: 2 payees, gross 7000.50, PAYGW 1400.00.", stp.SendString());
            Assert.Empty(stp.STPEvents);
        }

        [Fact]
        public async Task SendRefusesAnUnacceptedDeclarationWithoutPosting()
        {
            STPSend stp = QueueTwoEmployees(PayEventTests.Init(this.ApiEndPoint, accepted: false));
            Tuple<bool, string> sent = await stp.SingleTouchSendMessage();
            Assert.False(sent.Item1);
            Assert.Contains("The declaration of authorisation and correctness was not accepted", sent.Item2);
            // The refused send keeps the single queued event with both employee records.
            Assert.Equal(2, Assert.Single(stp.STPEvents).EventRecords.Count);
        }

        [Fact]
        public async Task SendReportsAnEventTheGatewayRejects()
        {
            STPSend stp = PayEventTests.Init(this.ApiEndPoint);
            string error = "";
            // The event is queued with no employees, which the gateway reports as a rejection.
            Assert.True(PayEventTests.QueueEvent(stp, "Acme Pty Ltd", 7000m, ref error), error);
            Tuple<bool, string> sent = await stp.SingleTouchSendMessage();
            Assert.False(sent.Item1);
            Assert.StartsWith("Status: Send failed", sent.Item2);
            Assert.Contains("Event for ABN 53004085616 (Acme Pty Ltd) rejected: it has no payees.", sent.Item2);
        }

        [Fact]
        public async Task AFailedPostLeavesEveryEventReadyToBeQueuedAgain()
        {
            // No endpoint is passed, so the send goes to Init's default, which is expected to
            // refuse connections.
            STPSend stp = PayEventTests.Init();
            string error = "";
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                foreach (string abn in new[] { PayEventTests.ABN, "11111111111" })
                {
                    // On the second pass the same two ABNs are added again, and this must succeed
                    // after the failed send.
                    Assert.True(stp.SingleTouchAddPayEvent(abn, "Acme", "001", "BMS1", "G1", 100m, 20m, "PROD", DateTime.Today, DateTime.Today, "TRX1", false, false, true, "Jane Citizen", ref error)
                        && PayEventTests.QueueEmployee(stp, abn, "E1", "Smith", ref error) && stp.SingleTouchAddPayEventEmployeeDeduction(abn, "E1", "F", 20m, ref error), error);
                }
                Tuple<bool, string> sent = await stp.SingleTouchSendMessage();
                Assert.False(sent.Item1);
                Assert.Contains("Connection refused", sent.Item2);
            }
        }

        [Fact]
        public async Task SendGoesThroughTheProxy()
        {
            // The target uses the reserved .invalid name, which never resolves, so success shows
            // the request went through the proxy, the gateway itself.
            STPSend stp = QueueTwoEmployees(PayEventTests.Init("http://stp-gateway.invalid/api/STPEvent", useProxy: true,
                proxyAddress: this.Gateway.Address.Host, proxyPort: this.Gateway.Address.Port.ToString()));
            Tuple<bool, string> sent = await stp.SingleTouchSendMessage();
            Assert.True(sent.Item1, sent.Item2);
            Assert.Contains("accepted: 2 payees", sent.Item2);
        }
    }
}
