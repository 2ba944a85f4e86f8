using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TORMETO.Services
{
    /// <summary>
    /// メンテナンス スケジュール（メンテナンス情報 API の JSON の一件）です。
    /// </summary>
    public class MaintenanceSchedule : IMaintenanceSchedule
    {
        /// <inheritdoc/>
        public int Id { get; set; }

        /// <inheritdoc/>
        public string DetailInfoUrl { get; set; }

        /// <inheritdoc/>
        public string Message { get; set; }

        /// <inheritdoc/>
        public MaintenanceType Type { get; set; }

        /// <inheritdoc/>
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime StartDateTime { get; set; }

        /// <inheritdoc/>
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime EndDateTime { get; set; }

        /// <inheritdoc/>
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime ReleaseDateTime { get; set; }

        /// <inheritdoc/>
        [JsonProperty(ItemConverterType = typeof(CustomDateTimeConverter))]
        public List<DateTime> Reminders { get; set; }

        /// <inheritdoc/>
        public bool NeedAppClose { get; set; }
    }
}
