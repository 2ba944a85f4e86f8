/*
 * Name/value pair sent as a cookie with a servlet command; the name is fixed at construction.
 */
using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    internal class ServletCookie
    {
        public string Name { get; }

        public string Value { get; set; }

        public ServletCookie(string name)
        {
            Name = name;
        }
    }
}
