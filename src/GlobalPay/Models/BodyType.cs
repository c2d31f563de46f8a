/*
 * Holds a message body as a map from field letter to value. When built from a map, it adds a
 * device identifier field 'X' unless the map has one.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay.Models
{
    public class BodyType
    {
        public BodyType()
        {
            Fields = new Dictionary<char, string>();
        }
        public BodyType(Dictionary<char, string> fields)
        {
            // A null map becomes an empty one, so SetIdentifiers and later reads never see null.
            Fields = fields ?? new Dictionary<char, string>();
            SetIdentifiers();
        }

        private void SetIdentifiers()
        {
            // Joins the ecrId setting, EcrName, EcrVersion and GpeEcrProtocolRevision, each
            // preceded by the literal text "<GS>". A caller-supplied 'X' is kept as is.
            if (!Fields.ContainsKey('X')) // Identyfikator urządzenia
                Fields['X'] = $"<GS>{Resto.Front.Api.GlobalPayEU.Properties.Settings.Default.ecrId}<GS>{GlobalPayPlugin.EcrName}<GS>{GlobalPayPlugin.EcrVersion}<GS>{GlobalPayPlugin.GpeEcrProtocolRevision}";
        }


        public Dictionary<char, string> Fields { get; set; }
    }
}
