namespace ServerService
{
    public partial class Service
    {
        #region Transactions log subjects

        /// <summary>
        /// Subject types of the logged subject values that the transactions log report lists.
        /// </summary>
        private const string GLOBAL_SUBJECT_LOGIN = "Login";
        private const string GLOBAL_SUBJECT_REGISTER = "Register";

        #endregion
    }
}
