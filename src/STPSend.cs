/*
 * Collects payroll event data in memory and posts it as JSON to a web API, using a bearer token
 * obtained through MSAL from a B2C-style authority. SingleTouchInit must run first: it stores the
 * endpoint, scopes, declaration and proxy settings, creates the STPEvents list and builds the MSAL
 * client with a token cache. The add methods then build one event per employer ABN and, inside it,
 * one record per employee payroll ID. SingleTouchSendMessage checks the declaration, gets a token
 * silently or interactively, posts the whole list and clears it once a response arrives. Most
 * public methods catch their own exceptions and leave status text in GlobalMessage and token text
 * in GlobalMessageT, which SendString and SendToken return.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using SingleTouchAPITestClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace STPSendLibrary
{
    /// <summary>
    /// Instances keep their state in fields that every public method reads or writes with no
    /// locking. Dispose has an empty body, so it releases nothing.
    /// </summary>
    public class STPSend : IDisposable
    {
        /// <summary>
        /// The queue that is sent. It stays null until SingleTouchInit or a caller assigns it, and
        /// every add method fails while it is null. It is serialized whole as the request body, so
        /// a single post carries every queued employer. SendSTPMessage clears it once a response
        /// comes back.
        /// </summary>
        public List<STPEventViewModel> STPEvents;

        #region Private Fields
        /// <summary>
        /// The post target used by SendSTPMessage. Send ignores it and uses a fixed endpoint of its
        /// own.
        /// </summary>
        private string ApiEndPoint;
        /// <summary>
        /// Passed unchanged to every MSAL token call. MySignIn also reads its first element when it
        /// reports a sign-in failure.
        /// </summary>
        private string[] ApiScopes;
        /// <summary>
        /// Built in SingleTouchInit from Tenant1, Tenant and PolicySignUpSignIn. The same string is
        /// both the MSAL client's authority and the explicit authority passed to token calls, so
        /// the client and the calls stay in step.
        /// </summary>
        private string Authority;
        /// <summary>
        /// Goes into the authority path after "tfp".
        /// </summary>
        private string Tenant;
        /// <summary>
        /// Becomes the first label of the authority's host name.
        /// </summary>
        private string Tenant1;
        /// <summary>
        /// The template used only by Send. Its three placeholders are replaced in turn there, which
        /// yields the same layout that SingleTouchInit builds by concatenation.
        /// </summary>
        private static string BaseAuthority = "https://{tenant1}.b2clogin.com/tfp/{tenant}/{policy}/oauth2/v2.0/authorize";
        private string ClientId;
        /// <summary>
        /// Used both in the authority and to choose the cached account in GetUserByPolicy, so the
        /// two must name the same policy.
        /// </summary>
        private string PolicySignUpSignIn;
        private string XmlPayload = "";

        /// <summary>
        /// Checked with DeclarationAccepted before any send. A null, empty or whitespace value
        /// blocks the send even when DeclarationAccepted is true.
        /// </summary>
        private string DeclarationAcceptedBy;
        private bool DeclarationAccepted;
        /// <summary>
        /// Set in SingleTouchInit from the proxy user ID, not from a separate flag, so it is true
        /// exactly when a proxy user ID was given.
        /// </summary>
        private bool UseNetworkAuth;
        /// <summary>
        /// Holds the same values as ProxyAuthUserID and ProxyAuthPassword. The HTTP handler uses
        /// them as server credentials.
        /// </summary>
        private string NwAuthUserID;
        private string NwAuthPassword;
        /// <summary>
        /// Chooses between the proxy handler branch and the direct branch when an HttpClient is
        /// built.
        /// </summary>
        private bool UseProxy;
        private string ProxyAuthUserID;
        private string ProxyAuthPassword;
        private string ProxyAddress;
        /// <summary>
        /// Joined to ProxyAddress as "address:port", so it is kept as text and never parsed as a
        /// number here.
        /// </summary>
        private string ProxyPort;
        /// <summary>
        /// Last status or error text. Catch blocks, the wrapper methods and the sign-in and
        /// sign-out methods overwrite it; SendString reads it and Resettring empties it.
        /// </summary>
        private string GlobalMessage;
        /// <summary>
        /// Last token summary: user name, local expiry time and access token, each on its own line.
        /// Token-acquiring methods overwrite it, and SendToken returns it.
        /// </summary>
        private string GlobalMessageT;
        private string DSFPath;
        
#endregion

#region Private Fields - Exception Messages
        /// <summary>
        /// Used for two cases: STPEvents being null and no event matching the given ABN, so the
        /// text alone does not tell them apart.
        /// </summary>
        public const string STPExceptionSTPEventIsNull = "Please create STP Event object by calling SingleTouchInit() method.";
        /// <summary>
        /// Format arguments: {0} is the method name and {1} the employee payroll ID.
        /// </summary>
        public const string STPExceptionSTPFnFailedToCreate = "Failed to create {0} object. Employee: {1}";
        /// <summary>
        /// Format arguments: {0} names the item kind, {1} the duplicated type or code and {2} the
        /// employee payroll ID.
        /// </summary>
        public const string STPExceptionSTPFnItemAlreadyExistsInList = "{0} item of type {1} already exists. Employee: {2}";
#endregion

#region Methods

#region Initialize STP Object
        /// <summary>
        /// Created by SingleTouchInit and replaced on every later call. It is null before that, so
        /// the methods that use it fall into their catch blocks.
        /// </summary>
        private PublicClientApplication _clientApp;

        /// <summary>
        /// Stores every setting in fields and prepares the queue and the MSAL client. It can be
        /// called again to change settings; a later call keeps the existing STPEvents list but
        /// always replaces the client. On an exception it appends the details to error, copies them
        /// to GlobalMessage and returns false, and fields already assigned before the failure stay
        /// set.
        /// </summary>
        public bool SingleTouchInit(string apiEndPoint, string[] apiScopes, string aadClientId, string aadTenant, string aadTenant1, string aadPolicy, bool hasBeenAccepted, string declarationAcceptedBy, bool useProxy, 
            string proxyAuthUserID, string proxyAuthPassword, string proxyAddress, string proxyPort, string DSFPath, ref string error)
        {
            bool returnValue = true;
            try
            {
                ApiEndPoint = apiEndPoint;
                ApiScopes = apiScopes;
                ClientId = aadClientId;
                Tenant = aadTenant;
                Tenant1 = aadTenant1;
                PolicySignUpSignIn = aadPolicy;
                // Tenant1 fills the host label before b2clogin.com, Tenant and the policy fill the
                // two path segments after "tfp", and the v2.0 authorize path follows. With Tenant1
                // "abc", Tenant "abc.onmicrosoft.com" and policy "P", the path reads
                // /tfp/abc.onmicrosoft.com/P/oauth2/v2.0/authorize.
                Authority = "https://" + Tenant1 + ".b2clogin.com/tfp/" + Tenant + "/" + PolicySignUpSignIn + "/oauth2/v2.0/authorize";

                // These two values, not the per-event declaration fields, decide whether
                // SingleTouchSendMessage allows a send.
                DeclarationAccepted = hasBeenAccepted;
                DeclarationAcceptedBy = declarationAcceptedBy;

                // One user and password serve both roles: UseNetworkAuth is derived from the proxy
                // user ID, and the same pair is stored as network and proxy credentials.
                UseNetworkAuth = !string.IsNullOrEmpty(proxyAuthUserID);
                NwAuthUserID = proxyAuthUserID;
                NwAuthPassword = proxyAuthPassword;

                UseProxy = useProxy;
                ProxyAuthUserID = proxyAuthUserID;
                ProxyAuthPassword = proxyAuthPassword;
                ProxyAddress = proxyAddress;
                ProxyPort = proxyPort;

                // The list is kept if it already exists, so events queued before a repeated
                // SingleTouchInit survive it.
                if (this.STPEvents == null)
                {
                    this.STPEvents = new List<STPEventViewModel>();
                }

                // The token cache comes from TokenCacheHelper for the given path, so cached
                // accounts and tokens can outlive this instance. Every later silent call and
                // account lookup depends on this cache.
                this._clientApp = new PublicClientApplication(this.ClientId, Authority, TokenCacheHelper.GetUserCache(DSFPath));
                // MSAL is told not to validate the authority, so the b2clogin address built above
                // is used as given.
                this._clientApp.ValidateAuthority = false;

            }
            catch (Exception ex)
            {
                // The += keeps earlier text, so a caller can pass the same string through several
                // calls and collect every failure in order.
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;


        }
#endregion
#region Add Event data
        /// <summary>
        /// Upserts the employer-level event keyed by employerABN. A new ABN adds an event; a known
        /// ABN overwrites every header field but keeps the employee records already queued under
        /// it. This must run before any employee method for the same ABN, because those methods
        /// fail when no event matches. The decimal amounts are stored as double.
        /// </summary>
        public bool SingleTouchAddPayEvent(
            string employerABN,
            string employerName,
            string branchID,
            string bmsID,
            string payrollGroupID,           
            decimal w1PeriodAmount,
            decimal w2PeriodAmount,
            string ProductID,            
            DateTime eventDate,
            DateTime paymentDate,
            string payrollTrxID,
            bool isUpdate,
            bool isFullFileReplacement                        
            , bool declarationIsAccepted
            , string declarationAcceptedBy
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                // STPEvents is null only when SingleTouchInit has not run or was never able to
                // create it. The throw below lands in this method's own catch, so the caller sees
                // false and the message in error.
                if (this.STPEvents != null)
                {
                    // List.Find uses ordinal string equality and returns the first match, so ABNs
                    // must match exactly: "12 345" and "12345" become two separate events.
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p == null)
                    {
                        p = new STPEventViewModel()
                        {
                            OrgABN = employerABN,
                            OrgName = employerName,
                            BranchID = branchID,
                            BMSID = bmsID,
                            PayrollGroupID = payrollGroupID,
                            EventDate = eventDate,
                            PaymentDate = paymentDate,
                            PayrollTrxID = payrollTrxID,
                            IsUpdate = isUpdate,
                            IsFullFileReplacement = isFullFileReplacement,                            
                            DeclarationAcceptedBy = declarationAcceptedBy,
                            EmployerPeriodW1 = (double)w1PeriodAmount,
                            EmployerPeriodW2 = (double)w2PeriodAmount,
                            ProductID = ProductID
                        };
                        this.STPEvents.Add(p);
                    }
                    else
                    {
                        // Existing event: every header field is replaced, including with null,
                        // while EventRecords is left untouched.
                        p.OrgABN = employerABN;
                        p.OrgName = employerName;
                        p.BranchID = branchID;
                        p.BMSID = bmsID;
                        p.PayrollGroupID = payrollGroupID;
                        p.EventDate = eventDate;
                        p.PaymentDate = paymentDate;
                        p.PayrollTrxID = payrollTrxID;
                        p.IsUpdate = isUpdate;
                        p.IsFullFileReplacement = isFullFileReplacement;
                        p.DeclarationAcceptedBy = declarationAcceptedBy;
                        p.EmployerPeriodW1 = (double)w1PeriodAmount;
                        p.EmployerPeriodW2 = (double)w2PeriodAmount;
                        p.ProductID = ProductID;
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }

            return returnValue;
        }
#endregion

#region Add Event Employee data
        /// <summary>
        /// Creates or updates the employee record keyed by empPayrollID inside the event for
        /// employerABN. Every personal, address and period field is assigned, so passing null
        /// clears a value set by an earlier call. An employee record created earlier by another add
        /// method with only its payroll ID gets its remaining details filled in here.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeePayment( string employerABN  
            , string empPayrollID                                        
            , string empTfn                                              
            , string empContractorABN                                   
            , string empFamilyName                                       
            , string empFirstName                                        
            , string empOtherNames                                       
            , DateTime? empDateOfBirth                                  
            , DateTime? empHiredDate                                    
            , DateTime? empTermDate                                      
            , string empAddressLine1                                    
            , string empAddressLine2                                    
            , string empSuburb                                           
            , string empState                                            
            , string empPostCode                                         
            , string empCountry                                          
            , string empEmail                                          
            , string empPhone                                           
            , DateTime? payEventStartDate                                
            , DateTime? payEventEndDate                                  
            , bool payEventFinalEventIndicator                          
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                // This method and all later employee add methods need both a non-null STPEvents
                // and an event for the ABN, and they report both failures with the same message.
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        bool createItem = false;
                        // Payroll IDs are compared exactly and need to be unique only within one
                        // employer's event; the same ID under two ABNs gives two separate records.
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            createItem = true;
                        }
                        if (e != null)
                        {
                            e.PayeePayrollID = empPayrollID;                            
                            e.PayeeTFN = empTfn;                             
                            e.ContractorABN = empContractorABN;                             
                            e.PayeeFamilyName = empFamilyName;                            
                            e.PayeeFirstName = empFirstName;                            
                            e.PayeeOtherName = empOtherNames;                            
                            e.PayeeDateOfBirth = empDateOfBirth;                          
                            e.PayeeCommencementDate = empHiredDate;                           
                            e.PayeeCessationDate = empTermDate;                           
                            e.PayeeAddressLine1 = empAddressLine1;                            
                            e.PayeeAddressLine2 = empAddressLine2;                            
                            e.PayeeSuburb = empSuburb;                           
                            e.PayeeState = empState;                           
                            e.PayeePostcode = empPostCode;                           
                            e.PayeeCountry = empCountry;                           
                            e.PayeeEmail = empEmail;                           
                            e.PayeePhone = empPhone;                           
                            e.PeriodStartDate = payEventStartDate;                         
                            e.PeriodEndDate = payEventEndDate;                          
                            e.FinalEventIndicator = payEventFinalEventIndicator;                            
                        }
                        else
                        {
                            throw new Exception(string.Format("Failed to create STPEventEEViewModel object. Employee: {0} TFN {1} {2}", empPayrollID, empTfn, (!string.IsNullOrWhiteSpace(empContractorABN) ? string.Format("ABN {0}", empContractorABN) : "")));
                        }
                        // The new record joins the list only after all its fields are set, and a
                        // record that was found is not added a second time.
                        if (createItem == true)
                        {
                            p.EventRecords.Add(e);
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }

#region Allowance
        /// <summary>
        /// Appends one allowance to the employee, creating the employee record first if needed.
        /// Allowances have no duplicate check: two calls with the same type add two items, unlike
        /// deductions and termination payments. The amount is a year-to-date figure stored as
        /// double.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeAllowance(string employerABN, string empPayrollID, string allowanceType, string allowanceDescription, decimal allowanceYTDAmount, ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        // If the payroll ID is unknown, a new record with that ID is added to the
                        // event, and the employee's details can be added to it later. This also
                        // applies to every add method below that calls Find and then new.
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }                        
                        if (e != null)
                        {                              
                            // Each call adds an item and never replaces one, so repeating a call
                            // for the same allowance queues it again.
                            e.PayeeAllowances.Add(new AllowanceItem
                            {
                                AllowanceType = allowanceType,
                                AllowanceDescription  = allowanceDescription,
                                AllowanceAmount = (double)allowanceYTDAmount
                            });
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeAllowance", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Deduction
        /// <summary>
        /// Adds one deduction per type per employee. A second call with a type already present
        /// throws inside the try and returns false, and the first amount stays unchanged.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeDeduction(string employerABN, string empPayrollID, string deductionType, decimal deductionYTDAmount, ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            // Type comparison is exact. If type "X" is already present, a second
                            // "X" for payroll ID 7 returns false with "EmployeeDeduction item of
                            // type X already exists. Employee: 7".
                            if (e.PayeeDeductions.Find(x => x.DeductionType == deductionType) == null)
                            {
                                e.PayeeDeductions.Add(new DeductionItem
                                {
                                    DeductionType = deductionType,
                                    DeductionAmount = (double)deductionYTDAmount
                                }
                                    );
                            }
                            else
                            {
                                throw new Exception(string.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeDeduction", deductionType, empPayrollID));
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeDeduction", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Wage Amount
        /// <summary>
        /// Sets the employee's eight year-to-date payment and withholding totals. A repeated call
        /// replaces all eight values rather than adding to them, and a zero argument is stored as
        /// zero.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWageAmounts(
        string employerABN                                 
        , string empPayrollID                            
        , decimal empGrossPayYTDAmount                 
        , decimal empPAYGWTaxYTDAmount                 
        , decimal empCDEPYTDAmount                      
        , decimal empExemptForeignEmploymentIncomeYTDAmount 
        , decimal empRFBTaxableYTDAmount               
        , decimal empRFBExemptYTDAmount                 
        , decimal empOtherSpecifiedGrossPaymentYTDAmount
        , decimal empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount           
        , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {                            
                            // Each decimal argument is cast to double before it is stored.
                            e.PayeeGrossPayments = (double)empGrossPayYTDAmount; 
                            e.PayeeTotalINBPAYGWAmount = (double)empPAYGWTaxYTDAmount;                      
                            e.PayeeCDEPPaymentAmount = (double)empCDEPYTDAmount;
                            e.PayeeExemptForeignIncomeAmount = (double)empExemptForeignEmploymentIncomeYTDAmount;
                            e.PayeeRFBTaxableAmount = (double)empRFBTaxableYTDAmount;
                            e.PayeeRFBExemptAmount = (double)empRFBExemptYTDAmount;
                            e.PayeeOtherSpecifiedGrossPayments = (double)empOtherSpecifiedGrossPaymentYTDAmount;
                            e.PayeeTotalOtherSpecifiedPaymentsPAYGWAmount = (double)empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeWageAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Super Amount
        /// <summary>
        /// Sets the three year-to-date superannuation figures on the employee record, replacing any
        /// earlier values, and creates the record with only its payroll ID if it does not exist
        /// yet.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeSuperAmounts(string employerABN
            , string empPayrollID
            , decimal employerSGCYTDAmount
            , decimal employerAdditionalYTDAmount
            , decimal empOrdTimeEarningsYTDAmount
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            // The employer's SGC and additional year-to-date amounts go to
                            // SuperGuaranteeAmount and ReportableEmployerSuperContribution, and
                            // ordinary-time earnings go to OTEAmount.
                            e.SuperGuaranteeAmount = (double)employerSGCYTDAmount;
                            e.ReportableEmployerSuperContribution = (double)employerAdditionalYTDAmount;
                            e.OTEAmount = (double)empOrdTimeEarningsYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeSuperAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Business and Personal Services Income Amount
        /// <summary>
        /// Sets the two labour hire year-to-date amounts on the employee record, replacing earlier
        /// values, with the same ABN and payroll ID rules as the other employee add methods.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts(string employerABN
            , string empPayrollID
            , decimal empLabourHireGrossPayYTDAmount
            , decimal empLabourHirePAYGWTaxYTDAmount
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            e.PayeeLabourHireGrossPayment = (double)empLabourHireGrossPayYTDAmount;
                            e.PayeeTotalLabourHirePAYGWAmount = (double)empLabourHirePAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeBusinessAndPersonalServicesIncomeAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Foreign Employment Income Amounts
        /// <summary>
        /// Sets the three foreign employment income year-to-date amounts, gross, withheld tax and
        /// foreign tax paid, replacing earlier values on the employee record.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts(string employerABN
            , string empPayrollID
            , decimal empForeignEmploymentIncomeGrossYTDAmount
            , decimal empForeignEmploymentIncomePAYGWTaxYTDAmount
            , decimal empForeignEmploymentIncomeForeignTaxPaid
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {                            
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            e.PayeeGrossPaymentsForeignEmployment = (double)empForeignEmploymentIncomeGrossYTDAmount;
                            e.PayeeTotalFEIPAYGWAmount = (double)empForeignEmploymentIncomePAYGWTaxYTDAmount;
                            e.PayeeForeignEmploymentIncomeForeignTaxPaid = (double)empForeignEmploymentIncomeForeignTaxPaid;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeForeignEmploymentIncomeAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region JointPetroleumDevelopmentArea Amounts
        /// <summary>
        /// Sets the three JPDA year-to-date amounts on the employee record, replacing earlier
        /// values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts(string employerABN
            , string empPayrollID
            , decimal empJPDAForeignEmploymentIncomeGrossPayYTDAmount
            , decimal empJPDAForeignEmploymentIncomeForeignTaxYTDAmount
            , decimal empTotalFeiJpdaPAYGWTaxYTDAmount
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            // The foreign tax argument goes to PayeeJPDAFEIForeignTaxPaid and the
                            // withheld-tax total to PayeeTotalFEIJPDAPAYGWAmount; the argument
                            // order differs from the property order.
                            e.PayeeGrossPaymentsJPDAForeignEmployment = (double)empJPDAForeignEmploymentIncomeGrossPayYTDAmount;
                            e.PayeeJPDAFEIForeignTaxPaid = (double)empJPDAForeignEmploymentIncomeForeignTaxYTDAmount;
                            e.PayeeTotalFEIJPDAPAYGWAmount = (double)empTotalFeiJpdaPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeJointPetroleumDevelopmentAreaAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Lump Sum A B D and E Amounts
        /// <summary>
        /// Sets lump sum A, B, D and E year-to-date amounts, but only for arguments greater than
        /// zero. A zero or negative amount leaves any earlier value in place, so this method cannot
        /// lower an amount to zero.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeLumpSumAmounts(string employerABN
           , string empPayrollID
           , string empLumpSum_A_Type
            , decimal empLumpSum_A_YTDAmount
            , decimal empLumpSum_B_YTDAmount
            , decimal empLumpSum_D_YTDAmount
            , decimal empLumpSum_E_YTDAmount            
           , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            // Lump sum A needs both a non-blank type and a positive amount. A
                            // blank type with amount 100 changes neither the A type nor the A
                            // amount.
                            if (!string.IsNullOrWhiteSpace(empLumpSum_A_Type) && empLumpSum_A_YTDAmount > 0)
                            {
                                e.PayeeLumpSumPaymentAType = empLumpSum_A_Type;
                                e.PayeeLumpSumPaymentA = (double)empLumpSum_A_YTDAmount;
                            }

                            if (empLumpSum_B_YTDAmount > 0)
                            {
                                e.PayeeLumpSumPaymentB = (double)empLumpSum_B_YTDAmount;                                
                            }

                            if (empLumpSum_D_YTDAmount > 0)
                            {
                                e.PayeeLumpSumPaymentD = (double)empLumpSum_D_YTDAmount;                                
                            }

                            if(empLumpSum_E_YTDAmount > 0)
                            {
                                e.PayeeLumpSumPaymentE = (double)empLumpSum_E_YTDAmount;                                
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeLumpSumAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#region Onboarding Information
        /// <summary>
        /// Sets the employee's onboarding fields: employment type, residency, tax-free threshold,
        /// loan indicators and the employee declaration. Each call replaces all eight values.
        /// Unlike the personal dates in SingleTouchAddPayEventEmployeePayment, the declaration date
        /// here is a plain DateTime and cannot be left empty.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeOnboarding(string employerABN
            , string empPayrollID
            , string empEmploymentTypeCode
            , string empResidencyStatus
            , bool empTaxFreeThresholdClaimed
            , bool empHigherEducationLoanProgramIndicator
            , bool empTradeSupportLoanIndicator
            , bool empStudentLoanIndicator
            , DateTime empDeclarationDate
            , bool empDeclarationAcceptanceIndicator
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            e.PayeeEmploymentTypeCode = empEmploymentTypeCode;
                            e.PayeeResidencyStatus = empResidencyStatus;
                            e.PayeeTaxFreeThresholdClaimed = empTaxFreeThresholdClaimed;
                            e.PayeeHELPIndicator = empHigherEducationLoanProgramIndicator;
                            e.PayeeTradeSupportLoanIndicator = empTradeSupportLoanIndicator;
                            e.PayeeStudentLoanIndicator = empStudentLoanIndicator;
                            e.PayeeDeclarationDate = empDeclarationDate;
                            e.PayeeDeclarationAcceptanceIndicator = empDeclarationAcceptanceIndicator;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeOnboarding", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion

#region Termination Payment
        /// <summary>
        /// Adds one termination payment per ETP code and payment date to the employee. The same
        /// code on two different dates is allowed, and the same code on the same date throws and
        /// returns false.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeTerminationPayment(string employerABN
           , string empPayrollID
           , string ETPCode
           , DateTime empETPPaymentDate
            , decimal empETPTaxFreeComponentYTDAmount
            , decimal empETPTaxableComponentYTDAmount
            , decimal empTotalEtpPAYGWTaxYTDAmount
           , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            // Payment dates are compared with DateTime equality, so the time of
                            // day counts: the same code at midnight and at noon on one day counts
                            // as two different items.
                            if (e.ETPItems.Find(x => x.ETPCode == ETPCode && x.PayeeETPPaymentDate == empETPPaymentDate) == null)
                            {
                                e.ETPItems.Add(new ETPItem
                                {
                                    ETPCode = ETPCode,
                                    PayeeETPPaymentDate = empETPPaymentDate,
                                    PayeeTerminationPaymentTaxFreeComponent = (double)empETPTaxFreeComponentYTDAmount,
                                    PayeeTerminationTaxableComponent = (double)empETPTaxableComponentYTDAmount,
                                    PayeeTotalETPPAYGWAmount = (double)empTotalEtpPAYGWTaxYTDAmount
                                }
                                    );
                            }
                            else
                            {
                                // The message names the ETP code but not the date that matched.
                                throw new Exception(string.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeETP", ETPCode, empPayrollID));
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeTerminationPayment", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion

#region Voluntary Agreement Amounts
        /// <summary>
        /// Sets the two voluntary agreement year-to-date amounts on the employee record, replacing
        /// earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts(string employerABN
            , string empPayrollID
            , decimal empVoluntaryAgreementGrossPayYTDAmount
            , decimal empVoluntaryAgreementPAYGWTaxYTDAmount
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            e.PayeeVoluntaryAgreementGrossPayment = (double)empVoluntaryAgreementGrossPayYTDAmount;
                            e.PayeeVoluntaryAgreementPAYGWAmount = (double)empVoluntaryAgreementPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeVoluntaryAgreementAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion

#region Working Holiday Maker Amounts
        /// <summary>
        /// Sets the two working holiday maker year-to-date amounts on the employee record,
        /// replacing earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts(string employerABN
            , string empPayrollID
            , decimal empWorkingHolidayMakerGrossPayYTDAmount
            , decimal empWorkingHolidayMakerPAYGWTaxYTDAmount
            , ref string error)
        {
            bool returnValue = true;
            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel p = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    if (p != null)
                    {
                        STPEventEmpViewModel e = p.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (e == null)
                        {
                            e = new STPEventEmpViewModel();
                            e.PayeePayrollID = empPayrollID;
                            p.EventRecords.Add(e);
                        }
                        if (e != null)
                        {
                            e.PayeeWorkingHolidayMakerGrossPayment = (double)empWorkingHolidayMakerGrossPayYTDAmount;
                            e.PayeeWorkingHolidayMakerPAYGWAmount = (double)empWorkingHolidayMakerPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddSingleTouchAddEventEmployeeWorkingHolidayMakerAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }
            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                returnValue = false;
            }
            return returnValue;
        }
#endregion
#endregion

#region Send SingleTouchSendMessage
        /// <summary>
        /// Entry point for sending the queue. It refuses to send unless the declaration flag and
        /// signer name given to SingleTouchInit are both set. SendSTPMessage reports most failures
        /// in its returned tuple; this catch covers the declaration check and any exception that
        /// escapes it. On the success path GlobalMessage is not written here.
        /// </summary>
        public async Task<Tuple<bool, string>> SingleTouchSendMessage()
        {
            try
            {
                if (!this.DeclarationAccepted || string.IsNullOrWhiteSpace(this.DeclarationAcceptedBy))
                {
                    throw new Exception("The declaration of authorisation and correctness was not accepted or not signed. Please accept or sign this before sending.");
                }
                return await this.SendSTPMessage();
            }
            catch (Exception ex)
            {
                GlobalMessage = GetExceptionDetails(ex);
                // Item1 is false and Item2 holds the same details just stored in GlobalMessage.
                return new Tuple<bool, string>(false, GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Sends and flattens the tuple into a bool, leaving the text for SendString. After a send
        /// GlobalMessage holds the server's log text or the error.
        /// </summary>
        public async Task<bool> MySingleTouchSendMessage()
        {
            Tuple<bool, string> tup = await this.SingleTouchSendMessage();
            this.GlobalMessage = tup.Item2;
            return tup.Item1;
        }
#endregion

#region Send STP Message and Sign In
        /// <summary>
        /// Gets a token, builds an HttpClient for the configured network path, posts STPEvents and
        /// turns the response into a success flag plus text. First it tries a silent token for the
        /// account that GetUserByPolicy picks from the cache; MsalUiRequiredException starts an
        /// interactive prompt instead. Any other token error returns at once, without posting.
        /// </summary>
        private async Task<Tuple<bool, string>> SendSTPMessage()
        {
            AuthenticationResult authResult = null;
            try
            {
                // forceRefresh is false, so a valid cached token is returned without contacting
                // the authority.
                authResult = await this._clientApp.AcquireTokenSilentAsync(this.ApiScopes, GetUserByPolicy(this._clientApp.Users, PolicySignUpSignIn), Authority, false);
                string res = "Send1 = ";
                if (authResult != null) {
                    res += "Name: " + authResult.User.Name + Environment.NewLine;
                    res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                    res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    this.GlobalMessageT = res;
                }
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // Opens a sign-in window for the same scopes and preselected account.
                    authResult = await this._clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(this._clientApp.Users, PolicySignUpSignIn));
                    string res = "Send2 = ";
                    if (authResult != null) {
                        res += "Name: " + authResult.User.Name + Environment.NewLine;
                        res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                        res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                        this.GlobalMessageT = res;
                    }
                }
                catch (MsalException msalex)
                {
                    return new Tuple<bool, string>(false, "Error Acquiring Token: " + Environment.NewLine + GetExceptionDetails(msalex));
                }
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently: " + Environment.NewLine + GetExceptionDetails(ex));
            }

            try
            {
                // authResult is only null here if a token call returned null rather than throwing.
                if (authResult != null)
                {
                    HttpClient httpClient = null;

                    // With a proxy, ProxyAddress "proxyhost" and ProxyPort "8080" give
                    // "proxyhost:8080". The second argument to WebProxy is false, so local
                    // addresses also go through the proxy.
                    if (this.UseProxy)
                    {
                        string proxy = string.Format("{0}:{1}", this.ProxyAddress, this.ProxyPort);

                        // With no proxy user ID, both the proxy and the handler use the process's
                        // default credentials; with one, the explicit pair is used and default
                        // credentials are turned off.
                        NetworkCredential nwCreds = null;
                        if (!string.IsNullOrEmpty(this.ProxyAuthUserID))
                        {
                            nwCreds = new NetworkCredential(this.ProxyAuthUserID, this.ProxyAuthPassword);
                        }

                        WebProxy webproxy = new WebProxy(proxy, false)
                        {
                            UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID),
                            Credentials = nwCreds
                        };

                        HttpClientHandler httpClientHandler = new HttpClientHandler()
                        {
                            Proxy = webproxy,
                            PreAuthenticate = true,
                            UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID)
                        };

                        // UseNetworkAuth follows from the proxy user ID, so inside this branch the
                        // same pair is also set as server credentials whenever proxy credentials
                        // exist.
                        if (this.UseNetworkAuth)
                        {
                            httpClientHandler.Credentials = new NetworkCredential(this.NwAuthUserID, this.NwAuthPassword);
                        }

                        httpClient = new HttpClient(httpClientHandler);
                    }
                    else
                    {
                        // Without a proxy, the credentials given as proxy credentials are still
                        // sent to the server through the handler.
                        if (this.UseNetworkAuth)
                        {
                            httpClient = new HttpClient(
                            new HttpClientHandler()
                            {
                                Credentials = new NetworkCredential(this.NwAuthUserID, this.NwAuthPassword)
                            });
                        }
                        else
                        {
                            httpClient = new HttpClient();
                        }
                    }
                    // ServicePointManager settings apply to the whole process, so this also limits
                    // other connections the host application opens afterwards to TLS 1.2.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                    string res = "Send3 = ";
                    if (authResult != null)
                    {
                        res += "Name: " + authResult.User.Name + Environment.NewLine;
                        res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                        res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                        this.GlobalMessageT = res;
                    }
                    // PostAsJsonAsync serializes the whole STPEvents list, every employer in one
                    // request, to JSON and posts it to ApiEndPoint.
                    HttpResponseMessage response = await httpClient.PostAsJsonAsync(this.ApiEndPoint, this.STPEvents);
                    res = "Send4 = ";
                    if (authResult != null)
                    {
                        res += "Name: " + authResult.User.Name + Environment.NewLine;
                        res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                        res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                        this.GlobalMessageT = res;
                    }
                    // The queue is emptied as soon as any response arrives, whatever its status.
                    // After a failed status the caller must queue all the data again before
                    // retrying.
                    if (this.STPEvents != null)
                    {
                        this.STPEvents.Clear();
                    }

                    // Reading the body happens after the clear, so if it throws, the catch below
                    // finds an empty list.
                    string responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Line-break tags in the server text become CRLF so the message reads as
                        // plain lines in a text box.
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string x = "Status: Send failed:\r\n" + "Log Messages:\r\n " + responseContent;
                        return new Tuple<bool, string>(false, x);
                    }
                    else
                    {
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string x = "Status: Success" + "\r\n" + "Log Messages:\r\n" + responseContent;
                        return new Tuple<bool, string>(true, x);
                    }
                }
                else
                {
                    return new Tuple<bool, string>(false, "Authentication failed...");
                }
            }
            catch (Exception ex)
            {
                // Reached when no response came back or reading the body failed. Headers stay
                // queued, so a retry needs only the employee add calls.
                if (this.STPEvents != null)
                {
                    // Every event keeps its employer details but loses its employee records, so
                    // that they can be added again from the start before the events are resent.
                    foreach (STPEventViewModel p in this.STPEvents)
                    {
                        if (p != null)
                        {
                            p.EventRecords.Clear();
                        }
                    }
                }
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently2: " + Environment.NewLine + GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Forces an interactive login even when a cached token exists. Errors go to GlobalMessage
        /// and give false. On success it sets a fixed message and starts IsSignedIn without
        /// awaiting it, so that task's result is dropped and its update to GlobalMessageT may
        /// happen after this method has returned.
        /// </summary>
        public async Task<bool> SignIn()
        {
            AuthenticationResult authResult = null;
            try
            {
                UIBehavior uiBehavior = UIBehavior.ForceLogin;
                // Arguments: scopes, preselected account, forced prompt, no extra query
                // parameters, no extra scopes to consent and the configured authority.
                authResult = await this._clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(this._clientApp.Users, PolicySignUpSignIn), uiBehavior, string.Empty, null, this.Authority);
                string res = "Signed In = ";
                if (authResult != null) {
                    res += "Name: " + authResult.User.Name + Environment.NewLine;
                    res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                    res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    this.GlobalMessageT = res;
                }
            }
            catch (Exception ex) {
                this.GlobalMessage = GetExceptionDetails(ex);
                return false;
            }
            this.GlobalMessage = "Successfully signed in";
            this.IsSignedIn();
            return true;
        }

        /// <summary>
        /// Clears every cached account and then forces an interactive login, so the user signs in
        /// from scratch. Errors while clearing are ignored. A failed login returns the exception
        /// details followed by the first scope, the policy and the authority, to show which
        /// settings were in use.
        /// </summary>
        public async Task<Tuple<bool, string>> MySignIn()
        {
            try
            {
                // Any exception here, including a null client before SingleTouchInit, is swallowed
                // and the login attempt below still runs.
                if (this._clientApp.Users.Any())
                {
                    try
                    {
                        foreach (var user in this._clientApp.Users)
                        {
                            this._clientApp.Remove(user);
                        }
                    }
                    catch (MsalException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                UIBehavior uiBehavior = UIBehavior.ForceLogin;
                // The result is not kept; a token that succeeds ends up in the MSAL cache, where
                // SendSTPMessage and IsSignedIn look for it silently.
                await this._clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(this._clientApp.Users, PolicySignUpSignIn), uiBehavior, string.Empty, null, this.Authority);
            }
            catch (Exception ex)
            {
                var firstScope = ApiScopes[0];
                var error = GetExceptionDetails(ex);
                var settings = firstScope + " | " + PolicySignUpSignIn + " | " + Authority;
                error = error+ "\r\n\r\n"+ settings;
                return new Tuple<bool, string>(false, error);
            }
            return new Tuple<bool, string>(true, "Successfully signed in");
        }

        /// <summary>
        /// Runs MySignIn and stores its text in GlobalMessage for SendString, returning only the
        /// flag.
        /// </summary>
        public async Task<bool> MySignIn2()
        {
            Tuple<bool, string> tup = await this.MySignIn();
            this.GlobalMessage = tup.Item2;
            return tup.Item1;
        }

        /// <summary>
        /// Returns the last status text, which is null until some method writes it.
        /// </summary>
        public string SendString()
        {
            return this.GlobalMessage;
        }

        /// <summary>
        /// Returns the last token summary, including the raw access token when one was recorded.
        /// </summary>
        public string SendToken()
        {
            return this.GlobalMessageT;
        }

        /// <summary>
        /// Sets the status text to an empty string rather than null.
        /// </summary>
        public void Resettring()
        {
            this.GlobalMessage = "";
        }

        /// <summary>
        /// Returns a constant true, whatever the sign-in state.
        /// </summary>
        public bool SendSigninBool()
        {
            return true;
        }

        /// <summary>
        /// Reports whether a token can be got without a prompt for the account that matches the
        /// policy. Success returns the user name, expiry and access token; MsalUiRequiredException
        /// means no usable cached sign-in, and other errors return their full exception text.
        /// </summary>
        public async Task<Tuple<bool, string>> IsSignedIn()
        {
            AuthenticationResult authResult = null;
            try
            {
                // Same silent call as in SendSTPMessage, so a true result here means a send would
                // not need to prompt, given an unchanged cache.
                authResult = await this._clientApp.AcquireTokenSilentAsync(this.ApiScopes, GetUserByPolicy(this._clientApp.Users, PolicySignUpSignIn), Authority, false);
                string res = "IsSigned in  = ";
                if (authResult != null) {
                    res += "Name: " + authResult.User.Name + Environment.NewLine;
                    res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                    res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    this.GlobalMessageT = res;
                }
            }
            catch (MsalUiRequiredException ex)
            {
                return new Tuple<bool, string>(false, $"No User Logged In:{Environment.NewLine}{ex}");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, $"Error Acquiring Token Silently:{Environment.NewLine}{ex}");
            }
            if (authResult != null)
            {
                return new Tuple<bool, string>(true, this.DisplayBasicTokenInfo(authResult));
            }
            else
            {
                return new Tuple<bool, string>(false, "No User Logged In:");
            }
        }


        /// <summary>
        /// Runs IsSignedIn and stores its text in GlobalMessage, returning only the flag.
        /// </summary>
        public async Task<bool> MyIsSignedIn()
        {
            Tuple<bool, string> tup = await this.IsSignedIn();
            this.GlobalMessage = tup.Item2;
            return tup.Item1;
        }

        /// <summary>
        /// Removes every cached account, and puts in GlobalMessage either "Successfully signed
        /// out." or the removal's error. result is written only if at least one account existed.
        /// </summary>
        public void SignOut(ref string result)
        {
            try
            {
                // With an empty cache, result is left as passed in and only GlobalMessage is set.
                if (this._clientApp.Users.Any())
                {
                    try
                    {
                        // An MsalException part-way through stops the loop, leaving the remaining
                        // accounts in the cache.
                        foreach (var user in this._clientApp.Users)
                        {
                            this._clientApp.Remove(user);
                        }
                        this.GlobalMessage = "Successfully signed out.";
                        result = "Successfully signed out.";
                    }
                    catch (MsalException ex)
                    {
                        this.GlobalMessage = "Error signing-out user: " + ex.Message;
                        result = "Error signing-out user: " + ex.Message;
                    }
                }
                else
                {
                    this.GlobalMessage = "Successfully signed out.";
                }
            }
            catch (Exception)
            {
                // Reached for any exception other than an MsalException during removal, such as a
                // null client before SingleTouchInit; the "_null" suffix marks that case in both
                // outputs.
                this.GlobalMessage = "Successfully signed out_null.";
                result = "Successfully signed out_null.";
            }
        }
        #endregion

        #region Send
        /// <summary>
        /// This builds its own MSAL client and endpoint from fixed values. Of the settings given to
        /// SingleTouchInit it uses only the client ID, the scopes and the proxy and network
        /// credentials, and it does not clear the queue.
        /// </summary>
        public async Task Send()
        {
            // These locals shadow the fields of the same names. Only ApiScopes and ClientId come
            // from SingleTouchInit; the endpoint, tenant and policy are fixed here.
            string ApiEndPoint = "https://sandbox-api.singletouch.com.au/api/STPEvent";
            string[] ApiScopes = this.ApiScopes;
            string ClientId = this.ClientId;
            string Tenant = "singletouchsandbox.onmicrosoft.com";
            string PolicySignUpSignIn = "B2C_1_singletouch";
            // "{tenant1}" is the tenant's name without its domain, as in the b2clogin.com host.
            string Authority = BaseAuthority.Replace("{tenant1}", Tenant.Split('.')[0]).Replace("{tenant}", Tenant).Replace("{policy}", PolicySignUpSignIn);

            // No token cache is passed, unlike in SingleTouchInit, so this client does not share
            // the accounts or tokens cached by the other methods.
            PublicClientApplication _clientApp = new PublicClientApplication(ClientId, Authority);
            // SelectAccount prompts the user to choose an account for each call to Send.
            UIBehavior uiBehavior = UIBehavior.SelectAccount;
            // There is no try here, so a cancelled or failed sign-in throws to the caller of Send.
            AuthenticationResult authResult = await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), uiBehavior, string.Empty, null, Authority);
            if (authResult != null) {
                HttpClient httpClient = null;
                // The same client-building rules as in SendSTPMessage apply: proxy address and
                // port joined with a colon, default credentials when no proxy user ID is given,
                // and the proxy pair reused as server credentials.
                if (this.UseProxy) {
                    string proxy = string.Format("{0}:{1}", this.ProxyAddress, this.ProxyPort);
                    NetworkCredential nwCreds = null;
                    if (!string.IsNullOrEmpty(this.ProxyAuthUserID)) {
                        nwCreds = new NetworkCredential(this.ProxyAuthUserID, this.ProxyAuthPassword);
                    }
                    WebProxy webproxy = new WebProxy(proxy, false)
                    {
                        UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID),
                        Credentials = nwCreds
                    };
                    HttpClientHandler httpClientHandler = new HttpClientHandler()
                    {
                        Proxy = webproxy,
                        PreAuthenticate = true,
                        UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID)
                    };
                    if (this.UseNetworkAuth) {
                        httpClientHandler.Credentials = new NetworkCredential(this.NwAuthUserID, this.NwAuthPassword);
                    }
                    httpClient = new HttpClient(httpClientHandler);
                }
                else
                {
                    if (this.UseNetworkAuth)
                    {
                        httpClient = new HttpClient(new HttpClientHandler()
                        {
                            Credentials = new NetworkCredential(this.NwAuthUserID, this.NwAuthPassword)
                        });
                    }
                    else
                    {
                        httpClient = new HttpClient();
                    }
                }
                // A process-wide setting, as in SendSTPMessage.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
                // The queue is posted but not cleared, so calling Send again posts the same events
                // again.
                HttpResponseMessage response = await httpClient.PostAsJsonAsync(ApiEndPoint, this.STPEvents);
                // GetFriendlyResponse turns the body into readable text and writes GlobalMessage
                // only when parsing fails; Send itself reports no status to its caller.
                string responseContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    string x = $"Send failed: Status: {response.StatusCode} Reason: {response.ReasonPhrase} {GetFriendlyResponse(responseContent)}";
                }
                else
                {
                    string x = $"Success {GetFriendlyResponse(responseContent)}";
                }
            }
        }
        #endregion
#region Utility Functions
        /// <summary>
        /// Picks the cached account whose identifier matches the policy. For each account it takes
        /// the identifier text before the first dot, decodes it as base64url into UTF-8 text and
        /// returns the first account whose decoded text ends with the lower-cased policy name. It
        /// returns null when the list is empty or nothing matches, and a segment that is not valid
        /// base64 throws a FormatException to the caller.
        /// </summary>
        private IUser GetUserByPolicy(IEnumerable<IUser> users, string policy)
        {
            foreach (var user in users)
            {
                string userIdentifier = Base64UrlDecode(user.Identifier.Split('.')[0]);
                // Only the policy is lower-cased; the decoded text is compared as it is. For
                // policy "B2C_1_Sign" the decoded text must end with "b2c_1_sign".
                if (userIdentifier.EndsWith(policy.ToLower())) return user;
            }

            return null;
        }

        /// <summary>
        /// Turns base64url text into a string: '-' and '_' become '+' and '/', then '=' pads the
        /// length to a multiple of four. A 10-character input gets (4 - 10 % 4) % 4 = 2 pad
        /// characters, giving 12; a 12-character input gets (4 - 0) % 4 = 0.
        /// </summary>
        private string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            // Throws a FormatException for characters outside the base64 alphabet, and
            // GetUserByPolicy does not catch it.
            var byteArray = Convert.FromBase64String(s);
            var decoded = Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
            return decoded;
        }

        /// <summary>
        /// Builds the same three-line name, expiry and token text that the token methods write to
        /// GlobalMessageT. A null result gives an empty string.
        /// </summary>
        private string DisplayBasicTokenInfo(AuthenticationResult authResult) {
            string res = "";
            if (authResult != null) {
                res += "Name: " + authResult.User.Name + Environment.NewLine;
                res += $"Token Expires: {authResult.ExpiresOn.ToLocalTime()}" + Environment.NewLine;
                res += "Access Token: " + authResult.AccessToken + Environment.NewLine;
            }
            return res;
        }

        /// <summary>
        /// Parses the server's JSON body as stpResponse and joins its status, log messages and info
        /// messages into newline-separated text, with line-break tags replaced by "\n". A body that
        /// parses to null, such as the JSON literal null, gives an empty string.
        /// </summary>
        private string GetFriendlyResponse(string responseContent)
        {
            try
            {
                stpResponse response = JsonConvert.DeserializeObject<stpResponse>(responseContent);
                if (response != null)
                {
                    // If LogMessages or InfoMessages is null, Replace throws and the catch below
                    // returns the raw body instead.
                    return $"Status: {response.StatusCode}\nLog Messages: {response.LogMessages.Replace("<br/>", "\n")}\nInfo Messages: {response.InfoMessages.Replace("<br/>", "\n")}";

                }
                else
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                // On a parse failure the text is both stored in GlobalMessage and returned: the
                // raw body, the exception message and the inner message, or "[none]" when there is
                // no inner exception.
                this.GlobalMessage = $"{responseContent} {ex.Message} {(ex.InnerException != null ? ex.InnerException.Message : "[none]")}";
                return $"{responseContent} {ex.Message} {(ex.InnerException != null ? ex.InnerException.Message : "[none]")}";
            }
        }

        /// <summary>
        /// Formats an exception into one line of text for error and GlobalMessage. The
        /// caller-information parameters are filled in by the compiler at each call site, so they
        /// name the method, file and line of the catch block that called this, not the place where
        /// the exception was thrown.
        /// </summary>
        public static string GetExceptionDetails(Exception ex
            , [CallerMemberName] string callingMethod = "" //The CallerMemberName attribute will provide us with the method name without having to hardcode it
            , [CallerFilePath] string callingFilePath = "" //Obviously this will tell us the file path
            , [CallerLineNumber] int callingFileLineNumber = 0)//and this will tell us the line number of the file that the method was called from
        {
            // The message, full type name, source, stack trace, failing method name and that
            // method's declaring type are all gathered for the text below.
            var message = ex.Message;
            var type = ex.GetType().FullName;
            var source = ex.Source;
            var stackTrace = ex.StackTrace;
            var targetSite = ex.TargetSite.Name;
            var reflectedType = ex.TargetSite.ReflectedType.Name;
            string innermessage = "";
            // Up to three nested inner exception messages are joined with "; "; any deeper inner
            // exceptions are left out.
            if (ex.InnerException != null)
            {
                innermessage = ex.InnerException.Message;
                if (ex.InnerException.InnerException != null)
                {
                    innermessage += "; " + ex.InnerException.InnerException.Message;
                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        innermessage += "; " + ex.InnerException.InnerException.InnerException.Message;
                    }
                }
            }
            return $"Exception (Method {callingMethod} Line {callingFileLineNumber} File {callingFilePath}): " +
                $"({message}) {type} {source} {stackTrace} {targetSite} {reflectedType} {innermessage}";
        }

#endregion Utility Functions

#region Disposal
        /// <summary>
        /// The body is empty: MSAL clients, handlers and HttpClient instances created by this class
        /// are not released here.
        /// </summary>
        public void Dispose()
        {
        }
#endregion
#endregion
    }
}
