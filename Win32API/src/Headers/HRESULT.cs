namespace Win32API.Headers
{
    /// <summary>
    /// A COM result code; converts to and from int.
    /// </summary>
    [Serializable]
    public struct HRESULT
    {
        public static readonly HRESULT S_OK = 0;

        private readonly int value;

        public HRESULT(int value)
        {
            this.value = value;
        }

        public static implicit operator int(HRESULT hr) => hr.value;

        public static implicit operator HRESULT(int value) => new HRESULT(value);

        public override string ToString() => $"0x{value:X8}";
    }
}
