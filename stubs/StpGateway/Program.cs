// Stand-in for the STP gateway at the library's ApiEndPoint, which no machine here can reach.
// POST /api/STPEvent takes a JSON list of pay events with a Bearer token, checks each event and
// answers in the stpResponse form with log lines computed from what was sent. Start it with
// --urls http://127.0.0.1:PORT.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace StpGateway
{
    public class PayEvent
    {
        public string OrgABN { get; set; }
        public string OrgName { get; set; }
        public List<Payee> EventRecords { get; set; }
    }

    public class Payee
    {
        public double PayeeGrossPayments { get; set; }
        public double PayeeTotalINBPAYGWAmount { get; set; }
    }

    public static class Gateway
    {
        private static readonly JsonSerializerOptions ResponseOptions = new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the gateway from the command line's arguments, --urls among them.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            app.MapPost("/api/STPEvent", async (HttpRequest request) =>
            {
                string authorization = request.Headers.Authorization.ToString();
                if (!authorization.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(authorization.Substring(7)))
                {
                    return Results.Unauthorized();
                }

                List<PayEvent> events = null;
                try
                {
                    events = await JsonSerializer.DeserializeAsync<List<PayEvent>>(request.Body);
                }
                catch (JsonException)
                {
                }
                if (events == null || events.Count == 0 || events.Contains(null))
                {
                    return Answer(400, new List<string>() { "The body is not a JSON list of pay events." }, "No events accepted.");
                }

                List<string> log = new List<string>();
                int accepted = 0;
                foreach (PayEvent payEvent in events)
                {
                    string name = $"Event for ABN {payEvent.OrgABN} ({payEvent.OrgName})";
                    if (string.IsNullOrWhiteSpace(payEvent.OrgABN))
                    {
                        log.Add(name + " rejected: the employer has no ABN.");
                    }
                    else if (payEvent.EventRecords == null || payEvent.EventRecords.Count == 0)
                    {
                        log.Add(name + " rejected: it has no payees.");
                    }
                    else
                    {
                        accepted++;
                        log.Add(FormattableString.Invariant($"{name} accepted: {payEvent.EventRecords.Count} payees, gross {payEvent.EventRecords.Sum(x => x.PayeeGrossPayments):0.00}, PAYGW {payEvent.EventRecords.Sum(x => x.PayeeTotalINBPAYGWAmount):0.00}."));
                    }
                }
                return Answer(accepted == events.Count ? 200 : 400, log, $"{accepted} of {events.Count} events accepted.");
            });
            return app;
        }

        private static IResult Answer(int statusCode, List<string> logMessages, string infoMessages)
        {
            return Results.Json(new { StatusCode = statusCode, LogMessages = string.Join("<br/>", logMessages), InfoMessages = infoMessages }, ResponseOptions, statusCode: statusCode);
        }
    }
}
