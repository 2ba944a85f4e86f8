/*
 * Describes one servlet request: the command name appended to the connection URL, the cookies to
 * send and an optional body with its content type.
 */
using System;
using System.Collections.Generic;
using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    internal class ServletCommand
    {
        public string Name { get; }

        public List<ServletCookie> ServletCookies { get; } = new List<ServletCookie>();

        public ServletCommand(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("name");

            Name = name;
        }

        public byte[] BodyData { get; private set; }

        public string ContentType { get; private set; }

        /// <summary>
        /// A null or empty body is ignored and leaves any earlier body in place; a real body
        /// requires a content type, or TormetoException is thrown.
        /// </summary>
        public void SetBodyData(byte[] bodyData, string contentType)
        {
            if (bodyData == null || bodyData.Length <= 0)
                return;

            if (string.IsNullOrEmpty(contentType))
                throw new TormetoException("リクエストにボディデータを設定する場合はボディデータタイプの指定が必須です。");

            BodyData = bodyData;
            ContentType = contentType;
        }

        public void ClearBodyData()
        {
            BodyData = null;
            ContentType = null;
        }
    }
}
