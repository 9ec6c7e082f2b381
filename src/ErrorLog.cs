/// <summary>
/// The page's log: writes through FT.LogWriter.
/// </summary>
public static class ErrorLog
{
    public static void WriteLog(string strSource, string strMethod, string strMessage)
    {
        FT.LogWriter.WriteLog(strSource, strMethod, strMessage);
    }
}
