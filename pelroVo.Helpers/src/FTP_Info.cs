namespace pelroVo.Helpers
{
    /// <summary>
    /// Support FTP server settings, as the backend gives them (support/getSettings).
    /// </summary>
    public class FTP_Info
    {
        public string server;
        public int port;
        public string login;
        public string password;
    }
}
