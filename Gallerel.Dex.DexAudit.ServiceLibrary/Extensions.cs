using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public static class Extensions
    {
        /// <summary>
        /// Returns object, and the caller must cast it. Malformed XML makes XmlSerializer throw
        /// InvalidOperationException.
        /// </summary>
        public static Object DeserializeObject(this string toDeserialize, Type toType)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(toType);
            StringReader textReader = new StringReader(toDeserialize);
            return xmlSerializer.Deserialize(textReader);
        }

        public static String SerializeObject<T>(this T toSerialize)
        {
            // Uses the runtime type rather than T, so derived members are written too. A null
            // argument throws NullReferenceException.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());

            StringWriter textWriter = new StringWriter();

            xmlSerializer.Serialize(textWriter, toSerialize);
            // StringWriter reports UTF-16, so the XML declaration reads encoding="utf-16".
            return textWriter.ToString();
        }

        public static IEnumerable<ListItem> GetSelectedItems(this ListItemCollection items)
        {
            return items.OfType<ListItem>().Where(item => item.Selected);
        }

        /// <summary>
        /// Returns the shortened device name.
        /// </summary>
        public static String ToShortDeviceName(this String deviceName)
        {
            int maxLength = 15; // Our SAP inventory system cannot accept hostnames greater than 15 characters

            // Perform the short device name calculation (implementation is specific to the data center naming convention)
            int beginIndex = deviceName.Split('.')[0].IndexOf('-') + 1;
            // Example: "ab-host01.local" gives beginIndex 3 and length 6, producing "host01". With
            // no '-' before the first '.', beginIndex is 0. With no '.', the rest of the name is kept.
            int length = deviceName.IndexOf('.') - beginIndex;

            length = length < 0 ? deviceName.Length - beginIndex : length;

            String returnValue = deviceName.Substring(beginIndex, length);

            // Perform adjustment, if necessary, to cause short device name to be less than or equal to maxLength
            int adjustment = (beginIndex < maxLength) ? maxLength - beginIndex : maxLength;

            // The cap is maxLength minus the prefix length, so with "ab-" it is 12. A prefix of
            // maxLength characters or more leaves the cap at maxLength.
            if (returnValue.Length > adjustment)
                returnValue = returnValue.Substring(0, adjustment);

            return returnValue;
        }
    }
}
