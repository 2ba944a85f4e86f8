/*
 * Outcome of a servlet call: response values by name, where success means no error message is set.
 */
using System.Collections.Generic;
using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    internal class ServletResult
    {
        public bool Success
        {
            get { return string.IsNullOrEmpty(ErrorMessage); }
        }

        public string CommandName { get; set; }

        public string ErrorMessage { get; set; }

        public Dictionary<string, string> ResponseValues { get; } = new Dictionary<string, string>();
    }
}
