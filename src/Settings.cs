/*
 * Reads the global encoding options and the CDN configurations through Backend. GetSettings takes
 * the first row, which Backend's schema setup creates; GetCdnConfigs returns every row, or an
 * empty list when there are none.
 */
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class Settings
    {
        private readonly Backend _backend;

        internal Settings(Backend backend) { _backend = backend; }

        public SettingsRow GetSettings()
        {
            return _backend.Query("SELECT EncodingOptions FROM Settings", reader => new SettingsRow { EncodingOptions = reader.GetString(0) }).First();
        }

        public List<CdnConfigRow> GetCdnConfigs()
        {
            return _backend.Query("SELECT ForVideo, Disabled FROM CdnConfigs",
                reader => new CdnConfigRow { ForVideo = reader.GetBoolean(0), Disabled = reader.GetBoolean(1) });
        }
    }
}
