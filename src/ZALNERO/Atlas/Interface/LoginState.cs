namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// The state the login program is started in, passed as "-Name".
    /// </summary>
    public enum LoginState
    {
        Logon
    }
}
