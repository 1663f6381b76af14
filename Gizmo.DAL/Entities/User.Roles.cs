namespace Gizmo.DAL.Entities
{
    public partial class User
    {
        /// <summary>
        /// Role claim values of operators and of members.
        /// </summary>
        public const string OperatorRoleName = "operator";
        public const string UserRoleName = "user";
    }
}
