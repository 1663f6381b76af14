namespace Gizmo.Web.Api.Model.Language
{
    /// <summary>
    /// Display names of the model enums.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Each property returns fixed English text, so display names do not follow the current
        /// culture.
        /// </summary>
        public static string SALARY => "Salary";
        public static string INSURANCE => "Insurance";
        public static string PHONE => "Phone";
        public static string REPAIRS => "Repairs";
        public static string INTERNET => "Internet";
        public static string ELECTRICITY => "Electricity";
        public static string WATER => "Water";
        public static string RENT => "Rent";
        public static string HEATING => "Heating";
        public static string OFFICE => "Office";
        public static string OTHER => "Other";
    }
}
