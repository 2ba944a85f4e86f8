/*
 * Holds one service user's contract data, filled from a ServiceApp2 record by Initialize, and
 * keeps a derived system area name up to date. Every change to the sequence, prefix or suffix
 * rebuilds that name as prefix, then "C", then a three-digit sequence, then suffix. SystemAreaName
 * cannot be set from outside, and Clone copies the backing fields and rebuilds the name once.
 */
using System;
using TORMETO.Services.Certify;

namespace TORMETO.Services
{
    internal class ServiceUserInformation : IServiceUserInformation, ICloneable, IDisposable
    {
        private short m_Sequence;
        private string m_SystemAreaName;
        private string m_SystemAreaPrefix;
        private string m_SystemAreaSuffix;

        /// <summary>
        /// Assigning the sequence rebuilds SystemAreaName immediately.
        /// </summary>
        public short Sequence
        {
            get { return m_Sequence; }
            set
            {
                m_Sequence = value;
                UpdateSystemAreaName();
            }
        }
        public string UserName { get; set; }

        public int RegistDate { get; set; }

        public ServiceValid ServiceValid { get; set; }

        public ServiceValid ServiceAppValid { get; set; }

        public int StartDate { get; set; }

        public int EndDate { get; set; }

        public String SystemAreaName
        {
            get { return m_SystemAreaName; }
            // The empty setter discards any assignment, so the name changes only through the
            // sequence, prefix or suffix.
            set { } // 上書きできないようにする
        }

        public string DatabaseType { get; set; }

        public string LicenseKey { get; set; }

        private String SystemAreaPrefix
        {
            get { return m_SystemAreaPrefix; }
            set
            {
                m_SystemAreaPrefix = value;
                UpdateSystemAreaName();
            }
        }
        private String SystemAreaSuffix
        {
            get { return m_SystemAreaSuffix; }
            set
            {
                m_SystemAreaSuffix = value;
                UpdateSystemAreaName();
            }
        }

        public void Dispose()
        {
        }

        public object Clone()
        {
            // Backing fields are copied instead of properties, so the name is rebuilt once below
            // rather than on each assignment. SystemAreaName is not copied because it is derived.
            ServiceUserInformation result = new ServiceUserInformation()
            {
                m_Sequence = this.m_Sequence,
                UserName = this.UserName,
                RegistDate = this.RegistDate,
                ServiceValid = this.ServiceValid,
                ServiceAppValid = this.ServiceAppValid,
                StartDate = this.StartDate,
                EndDate = this.EndDate,
                DatabaseType = this.DatabaseType,
                LicenseKey = this.LicenseKey,
                m_SystemAreaPrefix = this.m_SystemAreaPrefix,
                m_SystemAreaSuffix = this.m_SystemAreaSuffix,
            };
            result.UpdateSystemAreaName();
            return result;
        }

        /// <summary>
        /// Fills this instance from app2 in order: user fields, then prefix and suffix, then dates,
        /// license key and application flag.
        /// </summary>
        public void Initialize(ServiceApp2 app2)
        {
            this.SetInformation(this, app2);
        }

        private void SetInformation(ServiceUserInformation info, ServiceApp2 app2)
        {
            this.SetInformation(info, app2.serviceUser2);
            this.SetInformation(info, app2.appInfo2);
            info.StartDate = app2.servicestartdate;
            info.EndDate = app2.serviceenddate;
            info.LicenseKey = TrimEnd(app2.licensekey);
            info.ServiceAppValid = (ServiceValid)app2.serviceappvalid;
        }

        private void SetInformation(ServiceUserInformation info, ServiceUser2 user2)
        {
            // Sequence and ServiceValid are overwritten only when the record carries a value; a
            // null keeps the current value.
            if (user2.serviceuserseq.HasValue)
            {
                info.Sequence = (short)user2.serviceuserseq.Value;
            }
            info.UserName = TrimEnd(user2.serviceusername);
            info.RegistDate = user2.registdate;
            if (user2.servicevalid.HasValue) 
            {
                info.ServiceValid = (ServiceValid)user2.servicevalid.Value;
            }
            info.DatabaseType = TrimEnd(user2.appserver2.databasetype);
        }

        private void SetInformation(ServiceUserInformation info, AppInfo2 appInfo2)
        {
            info.SystemAreaPrefix = TrimEnd(appInfo2.systemareaprefix);
            info.SystemAreaSuffix = TrimEnd(appInfo2.systemareasuffix);
        }

        /// <summary>
        /// Removes trailing whitespace. Null and empty strings pass through unchanged.
        /// </summary>
        private static String TrimEnd(String value)
        {
            return String.IsNullOrEmpty(value) ? value : value.TrimEnd();
        }

        private void UpdateSystemAreaName()
        {
            this.m_SystemAreaName = CreateSystemAreaName(this.SystemAreaPrefix, this.SystemAreaSuffix, this.Sequence);
        }

        /// <summary>
        /// Example: prefix " AB ", sequence 7 and suffix "X" give "ABC007X". The D3 format pads to
        /// at least three digits, so 1234 prints in full as C1234. A null prefix or suffix counts
        /// as empty.
        /// </summary>
        private String CreateSystemAreaName(String prefix, String suffix, short sequence)
        {
            prefix = (prefix != null) ? prefix.Trim() : string.Empty;
            suffix = (suffix != null) ? suffix.Trim() : string.Empty;
            return string.Format("{0}C{1:D3}{2}", prefix.Trim(), sequence, suffix.Trim());
        }
    }
}
