namespace WelsaRa.Common.Enums
{
    /// <summary>
    /// Options for the delivery confirmation from an SQS message
    /// </summary>
    public enum ReceiptType
    {
        /// <summary>
        /// First member, so it is the default value of an unset field.
        /// </summary>
        unknown,
        fail,
        OK
    }
}
