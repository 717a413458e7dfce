/*
 * Checks how STPSend queues pay events before any sign-in or send. Each test builds an instance
 * with Init, queues data through the SingleTouchAdd methods and then inspects the STPEvents tree
 * directly. The endpoint given to Init is never contacted, since no test signs in or sends. The
 * tests pin down the keys (one event per employer ABN, one record per payroll ID), that amount
 * setters replace values rather than add to them, which inputs are refused, and where each
 * argument lands among the record's fields.
 */
using STPSendLibrary;
using SingleTouchAPITestClient;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace STPSendLibrary.Tests
{
    public class PayEventTests
    {
        /// <summary>
        /// The helpers share this value; QueueEmployee still takes the ABN as a parameter so a test
        /// can name an employer that was never queued.
        /// </summary>
        internal const string ABN = "53004085616";

        #region Helpers
        /// <summary>
        /// An STPSend as a payroll program sets it up, with a token cache file of its own.
        /// </summary>
        internal static STPSend Init(string apiEndPoint = "http://127.0.0.1:9/api/STPEvent", string policy = "B2C_1_signin", bool accepted = true,
            bool useProxy = false, string proxyAddress = "", string proxyPort = "", string cachePath = null)
        {
            STPSend stp = new STPSend();
            string error = "";
            // A failed init ends the test with the error text as its message; unless a path is
            // passed, GetTempFileName creates a fresh empty file on each call, so instances share
            // no cache.
            Assert.True(stp.SingleTouchInit(apiEndPoint, new[] { "https://payroll.onmicrosoft.com/stp/write openid" }, "client-id", "payroll.onmicrosoft.com", "payroll", policy,
                accepted, "Jane Citizen", useProxy, "", "", proxyAddress, proxyPort, cachePath ?? Path.GetTempFileName(), ref error), error);
            return stp;
        }

        internal static bool QueueEvent(STPSend stp, string employerName, decimal w1, ref string error)
        {
            // W2 is always W1 / 5: 5000 gives 1000, and 6000 gives 1200, the value checked in
            // PayEventNeedsInitAndIsKeyedByAbn.
            return stp.SingleTouchAddPayEvent(ABN, employerName, "001", "BMS1", "G1", w1, w1 / 5, "PROD", new DateTime(2026, 12, 1), new DateTime(2026, 12, 2), "TRX1", false, false, true, "Jane Citizen", ref error);
        }

        internal static bool QueueEmployee(STPSend stp, string employerABN, string payrollID, string familyName, ref string error)
        {
            // The commencement and cessation dates are both null, so the payee is queued with
            // neither.
            return stp.SingleTouchAddPayEventEmployeePayment(employerABN, payrollID, "123456782", "", familyName, "John", "", new DateTime(1990, 1, 1), null, null,
                "1 Main St", "", "Sydney", "NSW", "2000", "au", "john@example.com", "0400000000", new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false, ref error);
        }

        private static STPSend QueuedEmployee(out STPEventEmpViewModel employee)
        {
            STPSend stp = Init();
            string error = "";
            Assert.True(QueueEvent(stp, "Acme Pty Ltd", 5000m, ref error) && QueueEmployee(stp, ABN, "E1", "Smith", ref error), error);
            // The returned record is the object that later calls update, so tests can read their
            // results straight from it.
            employee = stp.STPEvents[0].EventRecords[0];
            return stp;
        }
        #endregion

        [Fact]
        public void QueuesPayEventWithEmployeeAndWageAmounts()
        {
            STPSend stp = Init();
            string error = "";
            Assert.True(QueueEvent(stp, "Acme Pty Ltd", 5000m, ref error), error);
            Assert.True(QueueEmployee(stp, ABN, "E1", "Smith", ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E1", 2500m, 500m, 0m, 0m, 0m, 0m, 0m, 0m, ref error), error);

            STPEventViewModel payEvent = Assert.Single(stp.STPEvents);
            Assert.Equal("Acme Pty Ltd", payEvent.OrgName);
            Assert.Equal(5000, payEvent.EmployerPeriodW1);
            STPEventEmpViewModel employee = Assert.Single(payEvent.EventRecords);
            Assert.Equal("Smith", employee.PayeeFamilyName);
            Assert.Equal(2500, employee.PayeeGrossPayments);
            Assert.Equal(500, employee.PayeeTotalINBPAYGWAmount);
        }

        [Fact]
        public void PayEventNeedsInitAndIsKeyedByAbn()
        {
            string error = "";
            // An STPSend that was never initialised refuses the event with this message.
            Assert.False(QueueEvent(new STPSend(), "Acme Pty Ltd", 5000m, ref error));
            Assert.Contains("Please create STP Event object", error);

            STPSend stp = Init();
            // Both events carry the same ABN, so the second overwrites the first: its name remains
            // and W2 becomes 6000 / 5 = 1200.
            Assert.True(QueueEvent(stp, "Acme Pty Ltd", 5000m, ref error) && QueueEvent(stp, "Acme Holdings", 6000m, ref error), error);
            STPEventViewModel payEvent = Assert.Single(stp.STPEvents);
            Assert.Equal("Acme Holdings", payEvent.OrgName);
            Assert.Equal(1200, payEvent.EmployerPeriodW2);
        }

        [Fact]
        public void EmployeeNeedsKnownEmployerAndIsKeyedByPayrollId()
        {
            STPSend stp = QueuedEmployee(out STPEventEmpViewModel first);
            string error = "";
            // An ABN with no queued event is refused, even though a record E1 exists under the
            // other employer.
            Assert.False(QueueEmployee(stp, "11111111111", "E1", "Smith", ref error));
            Assert.Contains("Please create STP Event object", error);

            // With the same payroll ID the existing record is updated, not duplicated, and
            // Assert.Same below proves it is the same object.
            Assert.True(QueueEmployee(stp, ABN, "E1", "Smyth", ref error));
            Assert.Same(first, Assert.Single(stp.STPEvents[0].EventRecords));
            Assert.Equal("Smyth", first.PayeeFamilyName);

            // Amounts and an allowance set for E2 before E2 is queued succeed, and queuing E2
            // afterwards keeps them: gross 300 and the 40 allowance remain next to the name Jones.
            Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E2", 300m, 60m, 0m, 0m, 0m, 0m, 0m, 0m, ref error)
                && stp.SingleTouchAddPayEventEmployeeAllowance(ABN, "E2", "CD", "Car", 40m, ref error) && QueueEmployee(stp, ABN, "E2", "Jones", ref error), error);
            STPEventEmpViewModel second = stp.STPEvents[0].EventRecords.Single(x => x.PayeePayrollID == "E2");
            Assert.Equal(new object[] { "Jones", 300.0, 40.0 }, new object[] { second.PayeeFamilyName, second.PayeeGrossPayments, Assert.Single(second.PayeeAllowances).AllowanceAmount });
        }

        [Fact]
        public void YearToDateAmountsLandAndASecondCallReplacesThem()
        {
            STPSend stp = QueuedEmployee(out STPEventEmpViewModel e);
            string error = "";
            // Call m passes k × m as the k-th amount, so replacing leaves 2k after both calls,
            // while adding would leave 3k.
            for (int call = 1; call <= 2; call++)
            {
                decimal m = call;
                Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts(ABN, "E1", 1m * m, 2m * m, 3m * m, 4m * m, 5m * m, 6m * m, 7m * m, 8m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeSuperAmounts(ABN, "E1", 9m * m, 10m * m, 11m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts(ABN, "E1", 12m * m, 13m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts(ABN, "E1", 14m * m, 15m * m, 16m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts(ABN, "E1", 17m * m, 18m * m, 19m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts(ABN, "E1", 20m * m, 21m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts(ABN, "E1", 22m * m, 23m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeLumpSumAmounts(ABN, "E1", "R", 24m * m, 25m * m, 26m * m, 27m * m, ref error)
                    && stp.SingleTouchAddPayEventEmployeeOnboarding(ABN, "E1", call == 1 ? "F" : "P", "R", true, true, false, true, new DateTime(2026, 1, call), true, ref error), error);
            }

            // The fields are listed in the order of the 27 arguments above, so position k holds
            // argument k; for example, the business and personal services amounts 12 and 13 land
            // in the labour-hire fields.
            double[] amounts =
            {
                e.PayeeGrossPayments, e.PayeeTotalINBPAYGWAmount, e.PayeeCDEPPaymentAmount, e.PayeeExemptForeignIncomeAmount, e.PayeeRFBTaxableAmount,
                e.PayeeRFBExemptAmount, e.PayeeOtherSpecifiedGrossPayments, e.PayeeTotalOtherSpecifiedPaymentsPAYGWAmount,
                e.SuperGuaranteeAmount, e.ReportableEmployerSuperContribution, e.OTEAmount,
                e.PayeeLabourHireGrossPayment, e.PayeeTotalLabourHirePAYGWAmount,
                e.PayeeGrossPaymentsForeignEmployment, e.PayeeTotalFEIPAYGWAmount, e.PayeeForeignEmploymentIncomeForeignTaxPaid,
                e.PayeeGrossPaymentsJPDAForeignEmployment, e.PayeeJPDAFEIForeignTaxPaid, e.PayeeTotalFEIJPDAPAYGWAmount,
                e.PayeeVoluntaryAgreementGrossPayment, e.PayeeVoluntaryAgreementPAYGWAmount,
                e.PayeeWorkingHolidayMakerGrossPayment, e.PayeeWorkingHolidayMakerPAYGWAmount,
                e.PayeeLumpSumPaymentA, e.PayeeLumpSumPaymentB, e.PayeeLumpSumPaymentD, e.PayeeLumpSumPaymentE
            };
            // The expected values are 2, 4, … 54, meaning every amount holds the second call's
            // value.
            Assert.Equal(Enumerable.Range(1, 27).Select(x => 2.0 * x), amounts);
            // The onboarding answers are replaced too: the second call's type P and its
            // declaration day 2 win.
            Assert.Equal(new object[] { "P", "R", true, true, false, true, new DateTime(2026, 1, 2), true },
                new object[] { e.PayeeEmploymentTypeCode, e.PayeeResidencyStatus, e.PayeeTaxFreeThresholdClaimed, e.PayeeHELPIndicator, e.PayeeTradeSupportLoanIndicator,
                    e.PayeeStudentLoanIndicator, e.PayeeDeclarationDate, e.PayeeDeclarationAcceptanceIndicator });
        }

        [Fact]
        public void LumpSumsOfZeroLeaveEarlierValuesAndLumpSumANeedsItsType()
        {
            STPSend stp = QueuedEmployee(out STPEventEmpViewModel e);
            string error = "";
            // The second call passes only zeros and the third passes a blank type with A = 9;
            // neither changes what the first call set.
            Assert.True(stp.SingleTouchAddPayEventEmployeeLumpSumAmounts(ABN, "E1", "T", 1m, 2m, 3m, 4m, ref error)
                && stp.SingleTouchAddPayEventEmployeeLumpSumAmounts(ABN, "E1", "R", 0m, 0m, 0m, 0m, ref error)
                && stp.SingleTouchAddPayEventEmployeeLumpSumAmounts(ABN, "E1", " ", 9m, 0m, 0m, 0m, ref error), error);
            Assert.Equal("T", e.PayeeLumpSumPaymentAType);
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, new[] { e.PayeeLumpSumPaymentA, e.PayeeLumpSumPaymentB, e.PayeeLumpSumPaymentD, e.PayeeLumpSumPaymentE });
        }

        [Fact]
        public void AllowancesAddUpWhileDuplicateDeductionsAndTerminationPaymentsAreRefused()
        {
            STPSend stp = QueuedEmployee(out STPEventEmpViewModel e);
            string error = "";
            // Two allowances of the same type are both kept, in order, rather than merged into
            // 150.
            Assert.True(stp.SingleTouchAddPayEventEmployeeAllowance(ABN, "E1", "CD", "Car", 100m, ref error)
                && stp.SingleTouchAddPayEventEmployeeAllowance(ABN, "E1", "CD", "Car", 50m, ref error), error);
            Assert.Equal(new[] { 100.0, 50 }, e.PayeeAllowances.Select(x => x.AllowanceAmount));

            Assert.True(stp.SingleTouchAddPayEventEmployeeDeduction(ABN, "E1", "F", 20m, ref error), error);
            // A second deduction of type F is refused, and the first amount of 20 remains.
            Assert.False(stp.SingleTouchAddPayEventEmployeeDeduction(ABN, "E1", "F", 30m, ref error));
            Assert.Contains("EmployeeDeduction item of type F already exists", error);
            Assert.Equal(20, Assert.Single(e.PayeeDeductions).DeductionAmount);

            error = "";
            DateTime paid = new DateTime(2026, 12, 1);
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment(ABN, "E1", "R", paid, 1m, 2m, 3m, ref error), error);
            // Same code R and same payment date, so this one is refused.
            Assert.False(stp.SingleTouchAddPayEventEmployeeTerminationPayment(ABN, "E1", "R", paid, 4m, 5m, 6m, ref error));
            Assert.Contains("EmployeeETP item of type R already exists", error);
            // The same code a day later is a new item, giving two ETPs whose taxable components
            // are 2 and 5, the second of the three amounts in each call.
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment(ABN, "E1", "R", paid.AddDays(1), 4m, 5m, 6m, ref error));
            Assert.Equal(new[] { 2.0, 5 }, e.ETPItems.Select(x => x.PayeeTerminationTaxableComponent));
        }
    }
}
