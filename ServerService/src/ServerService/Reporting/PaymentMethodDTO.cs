namespace ServerService.Reporting
{
    /// <summary>
    /// Holds only Init, with no id or name.
    /// </summary>
    public class PaymentMethodDTO
    {
        public string Init { get; set; }
    }
}
