namespace Norvatec.Crypto
{
    /// <summary>
    /// Stav kvalifikované časové značky podpisu
    /// </summary>
    public enum QTimestampState
    {
        NoSign,
        OK,
        Fail
    }
}
