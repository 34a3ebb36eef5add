namespace NetHelper
{
    /// <summary>
    /// Ustawienia globalne biblioteki; program, który ją ładuje, ustawia connectionString przed
    /// pierwszym wywołaniem.
    /// </summary>
    public class NetHelperGlo
    {
        public static string connectionString;
    }
}
