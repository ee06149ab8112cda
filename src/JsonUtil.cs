/*
 * Converts between objects and JSON text with DataContractJsonSerializer, and pulls sipUri and
 * reqId out of a raw JSON string by index arithmetic without deserializing it. extractIds depends
 * on the compact key layout of the payload. It catches its own exceptions, leaving null or 0 for
 * any value it could not read.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace OCSConnector
{
    /**
    * Collection of some static utility functions used for Json serializing/deserializing
    */
    static class JsonUtil
    {

        internal static Object deserializeFromJsonString(String jsonText, Type targetObjectType)
        {
            // The text is encoded as UTF-16, which the JSON reader accepts, so no UTF-8 conversion
            // is needed.
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonText));
            DataContractJsonSerializer ser = new DataContractJsonSerializer(targetObjectType);
            return ser.ReadObject(stream);
        }

        internal static String serializeToJsonString(this Object obj)
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream, obj);
            // Rewinds the stream after writing so the reader starts at the first byte rather than
            // at the end.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);

            return sr.ReadToEnd();
        }


        /**
         * Manually extracts the sipUri and reqId values from a json payload
         */
        internal static void extractIds(String methodParams, out String sipUri, out int reqId)
        {
            string sipUriToken = "\"sipUri\"";
            String reqIdToken = "\"reqId\"";

            sipUri = null;
            try
            {
                int sipUriTokenPos = methodParams.IndexOf(sipUriToken);
                // The +2 skips the colon and the opening quote, so no whitespace may follow the
                // key. For example, in {"sipUri":"sip:a@x","reqId":7,...} the start lands on s.
                // The end is the next quote-comma, so another member must follow sipUri, giving
                // sip:a@x.
                int sipUriStart = sipUriTokenPos + sipUriToken.Length + 2;
                int sipUriEnd = methodParams.IndexOf("\",", sipUriStart);
                sipUri = methodParams.Substring(sipUriStart, sipUriEnd - sipUriStart);
            }
            catch (Exception)
            {
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                {
                    Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Error trying to manually extract sipUri from methodParams");
                }
            }


            reqId = 0;
            try
            {
                int reqIdTokenPos = methodParams.IndexOf(reqIdToken);
                // The +1 skips only the colon. In the same example the next comma ends the slice
                // at "7", and int.Parse yields 7. A parse failure is caught, and reqId stays 0.
                int reqIdStart = reqIdTokenPos + reqIdToken.Length + 1;
                int reqIdEnd = methodParams.IndexOf(",", reqIdStart);
                String reqIdStr = methodParams.Substring(reqIdStart, reqIdEnd - reqIdStart);
                reqId = int.Parse(reqIdStr);
            }
            catch (Exception)
            {
                if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
                {
                    Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "Error trying to manually extract reqId from methodParams");
                }
            }



        }







    }
}
