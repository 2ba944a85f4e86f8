namespace TORMETO.Services
{
    /// <summary>
    /// Servletとの通信を行います
    /// </summary>
    internal interface IServletConnection
    {
        /// <summary>
        /// 通信要求を実行します
        /// </summary>
        /// <param name="servletCommand">通信要求データ</param>
        /// <returns>通信結果データ</returns>
        ServletResult ExecuteWebRequest(ServletCommand servletCommand);
    }
}
