/*
 * Holds one employer's pay event: the employer's identity, the period's W1 and W2 totals, the
 * event flags and the payee records. The tests keep one event per OrgABN, and a second add with
 * the same ABN overwrites these fields.
 */
using System;
using System.Collections.Generic;

namespace SingleTouchAPITestClient
{
    /// <summary>
    /// One employer's pay event as it is posted to the STP gateway.
    /// </summary>
    public class STPEventViewModel
    {
        #region Employer
        public string OrgABN { get; set; }
        public string OrgName { get; set; }
        public string BranchID { get; set; }
        public string BMSID { get; set; }
        public string PayrollGroupID { get; set; }
        public string ProductID { get; set; }
        public double EmployerPeriodW1 { get; set; }
        public double EmployerPeriodW2 { get; set; }
        #endregion

        #region Event
        public DateTime EventDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string PayrollTrxID { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsFullFileReplacement { get; set; }
        public string DeclarationAcceptedBy { get; set; }
        /// <summary>
        /// This starts empty, so payees can be added as soon as the event exists.
        /// </summary>
        public List<STPEventEmpViewModel> EventRecords { get; set; } = new List<STPEventEmpViewModel>();
        #endregion
    }
}
