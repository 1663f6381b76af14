using System;
using System.Runtime.Serialization;
using System.Security.Claims;
using Gizmo.Server.Exceptions;

namespace ServerService;

/// <summary>
/// Each property is a data contract member, so renaming or removing one changes the serialized
/// shape that peers exchanging this type rely on. The trial, purchased and hive-level licence
/// states are kept side by side and not derived from one another here.
/// </summary>
[DataContract]
public class SubscriptionProductData
{
    
    /// <summary>
    /// Contains product which subscriptions are associated. e.g: HMDI, GIZPRO
    /// </summary>
    [DataMember]
    public SubscriptionProducts Product { get; set; }
    
    /// <summary>
    /// the date of latest purchase fetched from global server
    /// </summary>
    [DataMember]
    public DateTime IssueDate { get; set; }

    /// <summary>
    /// the portal where the product is intended to be used.
    /// </summary>
    [DataMember]
    public string HardwareId { get; set; }

    /// <summary>
    /// the hardware unit(HiveId) where the product is intended to be used has a valid license or if it has, which is the status e.g: Enabled
    /// </summary>
    [DataMember]
    public SubscriptionHardwareIdStatus HardwareIdStatus { get; set; }

    /// <summary>
    /// defines if the product is enabled on the Hive itself (hardware unit)
    /// </summary>
    [DataMember]
    public bool IsEnabled { get; set; }

    /// <summary>
    /// shows number of times trial license is used
    /// </summary>
    [DataMember]
    public int TrialLicensesCount { get; set; }

    /// <summary>
    /// date and time when the trial license was applied
    /// </summary>
    [DataMember]
    public DateTime TrialCreationDate { get; set; } 

    /// <summary>
    /// date when trial license expires
    /// </summary>
    [DataMember]
    public DateTime TrialExpirationDate { get; set; } 

    /// <summary>
    /// defines if the trial license has been expired or not
    /// </summary>
    [DataMember]
    public bool IsTrialExpired { get; set; }

    /// <summary>
    /// total purchased licenses count 
    /// </summary>
    [DataMember]
    public int TotalLicensesCount { get; set; }

    /// <summary>
    /// total assigned licenses
    /// </summary>
    [DataMember]
    public int LicensesAssigned { get; set; }

    /// <summary>
    /// expiration date of licenses - HID(HiveID) and Service are combined together
    /// </summary>
    [DataMember]
    public DateTime ExpirationDate { get; set; } 

    /// <summary>
    /// defines if the license is expired or not (REG licenses)
    /// </summary>
    [DataMember]
    public bool IsExpired { get; set; }

    /// <summary>
    /// defines if the subscription is recurring or not
    /// </summary>
    [DataMember]
    public bool IsRecurring { get; set; }

    /// <summary>
    /// contains warnings about subscription: Expired, etc
    /// </summary>
    [DataMember]
    public SubscriptionWarnings SubscriptionWarnings { get; set; }

    /// <summary>
    /// contains mode of subscription currently: Purchased, Community, Trial but newly added is Advaced Mode which will represent Community Advance or Trial advance
    /// </summary>
    [DataMember]
    public bool IsAdvancedMode { get; set; }

    /// <summary>
    /// contains expiration date for the product which is enabled on hive itself.
    /// license will be available on these dates - regardless of the user who is signedin. 
    /// </summary>
    [DataMember]
    public DateTime LicenseExpirationDate { get; set; }
}

/// <summary>
/// Marked both Serializable and DataContract, so binary serialization also writes its fields,
/// including the identity's claims.
/// </summary>
[Serializable]
[DataContract]
public class SubscriptionInfo
{
    /// <summary>
    /// Holds the signed-in user's claims; it may be left null when no one is signed in, since
    /// nothing here sets it.
    /// </summary>
    [DataMember]
    public ClaimsIdentity Identity { get; set; } // users info
    /// <summary>
    /// Serialized under the member name Hid, so renaming the property changes the contract name
    /// unless DataMember is given an explicit Name.
    /// </summary>
    [DataMember]
    public string Hid { get; set; } // hardware product id

    /// <summary>
    /// When subscription to get license offline from server or file and not from local service
    /// </summary>
    [DataMember]
    public bool LoadedLocally { get; set; }

    /// <summary>
    /// Contains info for last timezone sync/purchase error codes
    /// </summary>
    [DataMember]
    public SubscriptionAuthCode LastCode { get; set; }
}
