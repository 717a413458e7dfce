/*
 * Queues one pay event for one employer with two payees, their wages, super, an allowance and a
 * deduction, then signs in and sends it, printing SendString() after each step. The employer's
 * 7000 and 1400 equal the payees' gross 4000 + 3000 and withholding 800 + 600.
 */
using STPSendLibrary;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// What a payroll program does with the library: one pay event with two employees, a sign-in
    /// and the send. Arguments: the gateway's endpoint, and optionally the token cache file.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            const string ABN = "53004085616";
            // args[0], the endpoint, must be given; without args[1] the cache file has a fixed
            // name in the temp folder, so reruns share one file.
            string cachePath = (args.Length > 1) ? args[1] : Path.Combine(Path.GetTempPath(), "stpsend-example.cache");
            // One error string goes by ref through every call below and is printed once after the
            // queuing.
            string error = "";
            STPSend stp = new STPSend();
            stp.SingleTouchInit(args[0], new[] { "https://payroll.onmicrosoft.com/stp/write openid" }, "example-client-id", "payroll.onmicrosoft.com", "payroll", "B2C_1_signupsignin",
                true, "Jane Citizen", false, "", "", "", "", cachePath, ref error);
            stp.SingleTouchAddPayEvent(ABN, "Acme Pty Ltd", "001", "BMS1", "G1", 7000m, 1400m, "PAYROLL", DateTime.Today, DateTime.Today, "TRX1", false, false, true, "Jane Citizen", ref error);

            // The pay period runs from thirteen days back to today, 14 days counting both ends.
            stp.SingleTouchAddPayEventEmployeePayment(ABN, "E1", "123456782", "", "Smith", "John", "", new DateTime(1990, 5, 1), new DateTime(2020, 2, 3), null,
                "1 Main St", "", "Sydney", "NSW", "2000", "au", "john@example.com", "0400000001", DateTime.Today.AddDays(-13), DateTime.Today, false, ref error);
            stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E1", 4000m, 800m, 0m, 0m, 0m, 0m, 0m, 0m, ref error);
            // 440 and 330 are 11% of the 4000 and 3000 passed as OTE in the last argument.
            stp.SingleTouchAddPayEventEmployeeSuperAmounts(ABN, "E1", 440m, 0m, 4000m, ref error);
            stp.SingleTouchAddPayEventEmployeeAllowance(ABN, "E1", "CD", "Car", 150m, ref error);

            stp.SingleTouchAddPayEventEmployeePayment(ABN, "E2", "987654321", "", "Jones", "Mary", "", new DateTime(1985, 9, 12), new DateTime(2018, 7, 1), null,
                "2 High St", "", "Melbourne", "VIC", "3000", "au", "mary@example.com", "0400000002", DateTime.Today.AddDays(-13), DateTime.Today, false, ref error);
            stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E2", 3000m, 600m, 0m, 0m, 0m, 0m, 0m, 0m, ref error);
            stp.SingleTouchAddPayEventEmployeeSuperAmounts(ABN, "E2", 330m, 0m, 3000m, ref error);
            stp.SingleTouchAddPayEventEmployeeDeduction(ABN, "E2", "F", 50m, ref error);
            Console.Write(error);

            // Sign-in comes before the send, and each is awaited before SendString is read.
            await stp.MySignIn2();
            Console.WriteLine(stp.SendString());
            await stp.MySingleTouchSendMessage();
            Console.WriteLine(stp.SendString());
        }
    }
}
