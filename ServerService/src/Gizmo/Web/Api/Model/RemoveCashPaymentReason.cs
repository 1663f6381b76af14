/*
 * Enumerates reasons for a cash removal. Each member takes its display name from the
 * Language.Resources entry named in its Display attribute, so DisplayAttribute-aware UI shows
 * localized text.
 */
using System.ComponentModel.DataAnnotations;

namespace Gizmo.Web.Api.Model
{
    /// <summary>
    /// Members have no explicit values, so they run from 0 for Salary to 10 for Other in
    /// declaration order. Inserting or reordering members shifts every later value, which changes
    /// any stored or serialized numbers.
    /// </summary>
    public enum RemoveCashPaymentReason
        {
        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.SALARY))]
        Salary,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.INSURANCE))]
        Insurance,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.PHONE))]
        Phone,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.REPAIRS))]
        Repairs,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.INTERNET))]
        Internet,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.ELECTRICITY))]
        Electricity,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.WATER))]
        Water,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.RENT))]
        Rent,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.HEATING))]
        Heating,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.OFFICE))]
        Office,

        [Display(ResourceType = typeof(Language.Resources), Name = nameof(Language.Resources.OTHER))]
        Other
    }
}
