/*
 * Holds one payee's record within a pay event: identity, address and pay period, onboarding
 * answers, amounts and three lists of items. It does no checking of its own. The STPSend methods
 * that the tests exercise fill it and key it by PayeePayrollID within an event. Their decimal
 * arguments arrive here as doubles.
 */
using System;
using System.Collections.Generic;

namespace SingleTouchAPITestClient
{
    /// <summary>
    /// One employee's record within a pay event, with year-to-date amounts and items.
    /// </summary>
    public class STPEventEmpViewModel
    {
        #region Payee
        /// <summary>
        /// This is the record's key within its event: per the tests, queuing the same ID again
        /// updates this object in place rather than adding a second record.
        /// </summary>
        public string PayeePayrollID { get; set; }
        public string PayeeTFN { get; set; }
        public string ContractorABN { get; set; }
        public string PayeeFamilyName { get; set; }
        public string PayeeFirstName { get; set; }
        public string PayeeOtherName { get; set; }
        /// <summary>
        /// The dates are nullable so they can stay unset; the tests queue a payee with neither a
        /// commencement nor a cessation date.
        /// </summary>
        public DateTime? PayeeDateOfBirth { get; set; }
        public DateTime? PayeeCommencementDate { get; set; }
        public DateTime? PayeeCessationDate { get; set; }
        public string PayeeAddressLine1 { get; set; }
        public string PayeeAddressLine2 { get; set; }
        public string PayeeSuburb { get; set; }
        public string PayeeState { get; set; }
        public string PayeePostcode { get; set; }
        public string PayeeCountry { get; set; }
        public string PayeeEmail { get; set; }
        public string PayeePhone { get; set; }
        public DateTime? PeriodStartDate { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        public bool FinalEventIndicator { get; set; }
        #endregion

        #region Onboarding
        public string PayeeEmploymentTypeCode { get; set; }
        public string PayeeResidencyStatus { get; set; }
        public bool PayeeTaxFreeThresholdClaimed { get; set; }
        public bool PayeeHELPIndicator { get; set; }
        public bool PayeeTradeSupportLoanIndicator { get; set; }
        public bool PayeeStudentLoanIndicator { get; set; }
        /// <summary>
        /// This is not nullable, so a payee whose onboarding was never set keeps DateTime.MinValue
        /// here.
        /// </summary>
        public DateTime PayeeDeclarationDate { get; set; }
        public bool PayeeDeclarationAcceptanceIndicator { get; set; }
        #endregion

        #region Year-to-date Amounts
        /// <summary>
        /// Each amount stays 0 until a setter writes it; the tests show a later call replacing the
        /// value, so calls giving 1 and then 2 leave 2, not 3.
        /// </summary>
        public double PayeeGrossPayments { get; set; }
        public double PayeeTotalINBPAYGWAmount { get; set; }
        public double PayeeCDEPPaymentAmount { get; set; }
        public double PayeeExemptForeignIncomeAmount { get; set; }
        public double PayeeRFBTaxableAmount { get; set; }
        public double PayeeRFBExemptAmount { get; set; }
        public double PayeeOtherSpecifiedGrossPayments { get; set; }
        public double PayeeTotalOtherSpecifiedPaymentsPAYGWAmount { get; set; }
        public double SuperGuaranteeAmount { get; set; }
        public double ReportableEmployerSuperContribution { get; set; }
        public double OTEAmount { get; set; }
        public double PayeeLabourHireGrossPayment { get; set; }
        public double PayeeTotalLabourHirePAYGWAmount { get; set; }
        public double PayeeGrossPaymentsForeignEmployment { get; set; }
        public double PayeeTotalFEIPAYGWAmount { get; set; }
        public double PayeeForeignEmploymentIncomeForeignTaxPaid { get; set; }
        public double PayeeGrossPaymentsJPDAForeignEmployment { get; set; }
        public double PayeeJPDAFEIForeignTaxPaid { get; set; }
        public double PayeeTotalFEIJPDAPAYGWAmount { get; set; }
        /// <summary>
        /// In the tests a blank type leaves both this and PayeeLumpSumPaymentA unchanged even with
        /// a nonzero A, and zero amounts never clear B, D or E.
        /// </summary>
        public string PayeeLumpSumPaymentAType { get; set; }
        public double PayeeLumpSumPaymentA { get; set; }
        public double PayeeLumpSumPaymentB { get; set; }
        public double PayeeLumpSumPaymentD { get; set; }
        public double PayeeLumpSumPaymentE { get; set; }
        public double PayeeVoluntaryAgreementGrossPayment { get; set; }
        public double PayeeVoluntaryAgreementPAYGWAmount { get; set; }
        public double PayeeWorkingHolidayMakerGrossPayment { get; set; }
        public double PayeeWorkingHolidayMakerPAYGWAmount { get; set; }
        #endregion

        #region Items
        /// <summary>
        /// The lists start empty rather than null, so items can be added to a new record at once;
        /// two allowances of one type are both kept.
        /// </summary>
        public List<AllowanceItem> PayeeAllowances { get; set; } = new List<AllowanceItem>();
        public List<DeductionItem> PayeeDeductions { get; set; } = new List<DeductionItem>();
        public List<ETPItem> ETPItems { get; set; } = new List<ETPItem>();
        #endregion
    }

    public class AllowanceItem
    {
        public string AllowanceType { get; set; }
        public string AllowanceDescription { get; set; }
        public double AllowanceAmount { get; set; }
    }

    public class DeductionItem
    {
        /// <summary>
        /// Per the tests this is unique within a record: a second deduction of the same type is
        /// refused and the first amount stays.
        /// </summary>
        public string DeductionType { get; set; }
        public double DeductionAmount { get; set; }
    }

    /// <summary>
    /// An ETP item is refused only when both its code and its payment date match an existing item;
    /// the same code a day later is accepted.
    /// </summary>
    public class ETPItem
    {
        public string ETPCode { get; set; }
        public DateTime PayeeETPPaymentDate { get; set; }
        public double PayeeTerminationPaymentTaxFreeComponent { get; set; }
        public double PayeeTerminationTaxableComponent { get; set; }
        public double PayeeTotalETPPAYGWAmount { get; set; }
    }
}
