/*
 * Serves HTTP endpoints that read serial numbers and box data from an attached WibuKey key, and
 * that read or write its remote-programming context, answering with plain text or JSON. The
 * serial, info and key-information routes use the WkWin32 wrappers in API: they get a local
 * subsystem handle, take the first enumerated port and list the serials found there. The serial
 * and info routes retry on the "USB" port when no non-zero serial turns up; GetKeyInformation
 * retries there only when the first listing returns null. The context routes use the WIBUKEYLib
 * Wibukey object instead, positioning on the first subsystem before attaching to a box. Each
 * request builds its own library objects, so only FIRMCODE is shared between calls.
 */
using System;
using Grapevine;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using Grapevine.Interfaces.Server;
using Newtonsoft.Json.Linq;
using WibuKey;
using WIBUKEYLib;

namespace DalveNia
{
    [RestResource]
    public class Route
    {
        /// <summary>
        /// Firm code that GetKeyInformation passes to WkbOpen together with the esdId from the
        /// query string.
        /// </summary>
        internal readonly int FIRMCODE = 2321;

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/GetSerialNumber")]

        public IHttpContext GetSerialNumber(IHttpContext httpContext)
        {
            API objApi = new API();
            WibuKeyHelperFunctions objWibuKeyHelper = new WibuKeyHelperFunctions();
            // An empty subsystem name gives a handle to the local subsystem, which every later
            // call in this method uses.
            HWKBSYSTEM hWkbSystem = objWibuKeyHelper.AccessSilent("");
            // Only the first enumerated port is used, and its name is reused for the listing
            // below.
            string port = objApi.WkbEnumPorts(hWkbSystem, 256)[0].ToString();
            WKBSERIAL[] ppawkbsn = null;
            uint ulSerial = 0;
            objApi.WkbListPort(hWkbSystem, 256, port, out ppawkbsn);
            // When several keys are on the port, only the first listed serial is reported.
            if (ppawkbsn.Length > 0)
            {
                ulSerial = ppawkbsn[0].ulSerial;
            }
            // A serial of 0 counts as "no key", which sends the lookup on to the "USB" port.
            if (ulSerial != 0)
            {
               
                string strMessage = ulSerial.ToString();
                httpContext.Response.SendResponse(strMessage);
            }
            else
            {
                // Second attempt on the "USB" port; if it also gives no non-zero serial, a fixed
                // not-found text is sent.
                objApi.WkbListPort(hWkbSystem, 256, "USB", out ppawkbsn);

                if (ppawkbsn.Length > 0)
                {
                    ulSerial = ppawkbsn[0].ulSerial;
                }
                if (ulSerial != 0)
                {
                    string strMessage = ulSerial.ToString();
                    httpContext.Response.SendResponse(strMessage);
                }
                else
                {
                    httpContext.Response.SendResponse("CANNOT FIND THE KEY INFO");
                }
            }



            return httpContext;
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/GetRemoteContext")]
        public IHttpContext GetRemoteContext(IHttpContext httpContext)
        {

            Wibukey obj = new Wibukey();

            obj.WkBoxSimUsed = false;

            // The subsystem is moved to and selected before the remote-programming object
            // attaches, so the attach works on that subsystem.
            obj.UsedSubsystem.MoveType = 1;

            obj.UsedSubsystem.MoveFirst();

            obj.UsedSubsystem.Select();

            obj.UsedRemoteProgramming.ModifiedContextType = 0;
            obj.UsedRemoteProgramming.ModifiedContextFormat = 1;
            obj.UsedRemoteProgramming.AttachToWibuBox(1);

            // The context text is read after attaching and copied into a local string, so it stays
            // usable after Destroy below.
            string _rawdata = obj.UsedRemoteProgramming.ModifiedContextData;

            obj.UsedRemoteProgramming.Destroy();

            // An empty context is the only case treated as "no key"; everything else is parsed
            // below.
            if (_rawdata == "")
            {
                string message = "WIBUKEY NOT FOUND";

                httpContext.Response.SendResponse(message);
                return httpContext;
            }

            // Keeps the text after the first ":\r\n" and strips NUL characters, so
            // "Header:\r\nDATA\0" becomes "DATA".
            _rawdata = _rawdata.Split(new string[] { ":\r\n" }, StringSplitOptions.None)[1].Replace("\0", string.Empty);

            httpContext.Response.SendResponse( _rawdata);

            return httpContext;
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/UpdateKey")]
        public IHttpContext UpdateKey(IHttpContext httpContext)
        {

            // The update context arrives as the "context" query parameter, not in the request
            // body.
            string context_data = httpContext.Request.QueryString["context"];

            // Line breaks travel as "<br/>" inside the query value and are turned back into CRLF,
            // so "A<br/>B" becomes "A\r\nB".
            context_data = context_data.Replace("<br/>", "\r\n");


            Wibukey obj = new Wibukey();
             
            // Collects error text; each check overwrites it, so a later error replaces an earlier
            // one and only the last is reported.
            string _msg = "";
            obj.WkBoxSimUsed = false;

            obj.UsedSubsystem.MoveType = 1;

            obj.UsedSubsystem.MoveFirst();

            // Steps go on after an error, so the library is checked after each one rather than the
            // method stopping early.
            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }

            obj.UsedSubsystem.Select();

            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }


            obj.UsedWibuBox.MoveFirst();

            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }


            // The update data, type and format are all set before attaching and before Modify
            // applies them.
            obj.UsedRemoteProgramming.ModifyUpdateData = context_data;

            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }

            obj.UsedRemoteProgramming.ModifyUpdateType = 0;
            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }

            obj.UsedRemoteProgramming.ModifyUpdateFormat = 0;
            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }

            obj.UsedRemoteProgramming.AttachToWibuBox(1);

            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }



            obj.UsedRemoteProgramming.ModifyUpdateComments = false;
            // Both comment flags are switched off before Modify runs.
            obj.UsedRemoteProgramming.ModifiedContextComments = false;

            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }


            obj.UsedRemoteProgramming.Modify();
            if (obj.LastErrorCode > 0)
            {
                _msg = obj.LastErrorText;
            }



            // Detach and Destroy run whatever happened before, so the object is released on both
            // the error and the success path.
            obj.UsedRemoteProgramming.Detach();
            obj.UsedRemoteProgramming.Destroy();

            // Any recorded error text is sent in place of "success".
            if (_msg != "")
            {
                httpContext.Response.SendResponse( _msg);
                return httpContext;
            }

            string message = "success";
            httpContext.Response.SendResponse(message);
            return httpContext;
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/GetKeyInformation")]
        public IHttpContext GetKeyInformation(IHttpContext httpContext)
        {

            // A missing esdId converts to 0, since Convert.ToInt32 maps a null string to 0.
            int esd_id = Convert.ToInt32(httpContext.Request.QueryString["esdId"]);

            try
            {
                API objApi = new API();
                WibuKeyHelperFunctions objWibuKeyHelper = new WibuKeyHelperFunctions();
                HWKBSYSTEM hWkbSystem = objWibuKeyHelper.AccessSilent("");
                string port = objApi.WkbEnumPorts(hWkbSystem, 256)[0].ToString();
                HWKBENTRY hWkbEntry = objApi.WkbOpen(hWkbSystem, 1, port, FIRMCODE, esd_id);

                WKBSERIAL[] ppawkbsn = null;
                objApi.WkbListPort(hWkbSystem, 256, port, out ppawkbsn);
                // Unlike the other routes, the "USB" retry happens only when the first listing
                // failed and left the array null.
                if (ppawkbsn == null)
                {
                    objApi.WkbListPort(hWkbSystem, 256, "USB", out ppawkbsn);
                }

                WKBBOXDATA ppBoxData = null;
                // Box entries are read from the enumerated port name, even when the serial came
                // from the "USB" listing.
                objApi.WkbListBox(hWkbSystem, 1, port, ppawkbsn[0], out ppBoxData);

                uint _serial = ppawkbsn[0].ulSerial;
                // Entry 0 of the box data supplies both the ESDID (its user code) and the TechNo
                // (its high data word).
                uint _esd_id = ppBoxData.awkbbxe[0].ulUserCode;
                uint _tech_no = ppBoxData.awkbbxe[0].ulDataHigh;

                int key_version = 0;
                // Only bit 31 of the XOR result decides the version: a result of 0x7FFFFFFF has it
                // clear and gives 0, while 0x80000000 sets it and gives 1.
                if (((ppBoxData.awkbbxe[0].ulDataLow ^ 2600601511 ^ _serial) & 0x80000000) == 0)
                {
                    key_version = 0;
                }
                else
                {
                    key_version = 1;
                }

                // Entry 1's high word is a count of days added to the current moment; a value of
                // 30 gives today plus 30 days.
                uint expiry_date_uint = ppBoxData.awkbbxe[1].ulDataHigh;
                string _date = DateTime.Now.AddDays(expiry_date_uint).ToString();
                // The date goes through a string round trip in the current culture, then is
                // rebuilt without its time part for the yyyy-MM-dd form.
                DateTime date = DateTime.Parse(_date);
                int year = date.Year;
                int month = date.Month;
                int day = date.Day;

                DateTime date_of_expiry = new DateTime(year, month, day);
                string expiry_date = date_of_expiry.ToString("yyyy-MM-dd");

                uint last_used_int = ppBoxData.awkbbxe[3].ulDataLow;

                date_of_expiry = new DateTime(1981, 1, 1);
                // Entry 3's low word is taken as seconds after the 1981 base; integer division
                // drops partial days, so 864000 adds exactly 10 days.
                date_of_expiry = date_of_expiry.AddDays(last_used_int / 3600 / 24);
                string last_used = date_of_expiry.ToString("yyyy-MM-dd");


                uint limit_counter = ppBoxData.awkbbxe[2].ulDataLow;
                uint _secondary_esd_code = ppBoxData.awkbbxe[4].ulUserCode;
                string _secondary_esd_expiry = "";
                string _secondary_esd_first_used = "";

                // Secondary fields stay empty strings unless entry 4 has a non-zero user code.
                if (_secondary_esd_code > 0)
                {
                    uint secondary_esd_expiry_int = ppBoxData.awkbbxe[4].ulDataHigh;
                    _secondary_esd_expiry = DateTime.Now.AddDays(secondary_esd_expiry_int).ToString("yyyy-MM-dd");

                    uint secondary_esd_first_used_int = ppBoxData.awkbbxe[4].ulDataLow;
                    // A first-used value of 0 leaves the secondary first-used text empty.
                    if (secondary_esd_first_used_int > 0)
                    {
                        // {0:X} pads nothing, so the offsets assume eight hex digits and skip the
                        // first; 0x17D0010F gives "17D0010F", read as year 0x7D0 = 2000, month
                        // 0x01 = 1, day 0x0F = 15.
                        string hex_string = string.Format("{0:X}", secondary_esd_first_used_int);
                        int year_1 = Convert.ToInt32(hex_string.Substring(1, 3), 16);
                        int month_1 = Convert.ToInt32(hex_string.Substring(4, 2), 16);
                        int day_1 = Convert.ToInt32(hex_string.Substring(6, 2), 16);

                        date_of_expiry = new DateTime(year_1, month_1, day_1);
                        _secondary_esd_first_used = date_of_expiry.ToString("yyyy-MM-dd");

                    }

                }



                // Each dynamic property assignment becomes a JSON key; SecondaryESDExpiryFullDate
                // receives the decoded first-used date.
                dynamic json_response = new JObject();
                json_response.Serial = _serial;
                json_response.ESDID = _esd_id;
                json_response.TechNo = _tech_no;
                json_response.KeyVersion = key_version;
                json_response.ExpiryDate = _date;
                json_response.ExpiryFullDate = expiry_date;
                json_response.LastUsed = last_used;
                json_response.LimitCounter = limit_counter;
                json_response.SecondaryESDID = _secondary_esd_code;
                json_response.SecondaryESDExpiryDate = _secondary_esd_expiry;
                json_response.SecondaryESDExpiryFullDate = _secondary_esd_first_used;

                objApi.WkbClose(hWkbEntry);

                string response_text = json_response.ToString();
                httpContext.Response.SendResponse(response_text);
                return httpContext;
            } catch (Exception ex)
            {
                // Any failure in the try block answers with the literal text "null" rather than an
                // error status.
                string message = "null";
                httpContext.Response.SendResponse(message);
                return httpContext;
            }
        }

        /// <summary>
        /// Same lookup as GetSerialNumber over GET, with the port name appended to the serial.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/KeyInfo")]
        public IHttpContext KeyInfo(IHttpContext httpContext)
        {
            try
            {


                API objApi = new API();
                WibuKeyHelperFunctions objWibuKeyHelper = new WibuKeyHelperFunctions();
                HWKBSYSTEM hWkbSystem = objWibuKeyHelper.AccessSilent("");
                string port = objApi.WkbEnumPorts(hWkbSystem, 256)[0].ToString();
                WKBSERIAL[] ppawkbsn = null;
                uint ulSerial = 0;
                objApi.WkbListPort(hWkbSystem, 256, port, out ppawkbsn);
                if (ppawkbsn.Length > 0)
                {
                    ulSerial = ppawkbsn[0].ulSerial;
                }
                if (ulSerial != 0)
                {
                    string strMessage = ulSerial.ToString() + " - " + port;
                    httpContext.Response.SendResponse(strMessage);
                }
                else
                {
                    objApi.WkbListPort(hWkbSystem, 256, "USB", out ppawkbsn);

                    if (ppawkbsn.Length > 0)
                    {
                        ulSerial = ppawkbsn[0].ulSerial;
                    }
                    if (ulSerial != 0)
                    {
                        // The appended port is the enumerated one even when the serial came from
                        // the "USB" retry.
                        string strMessage = ulSerial.ToString() + " - " + port;
                        httpContext.Response.SendResponse(strMessage);
                    }
                    else
                    {
                        httpContext.Response.SendResponse("CANNOT FIND THE KEY INFO");
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures here send the exception message as the response text.
                httpContext.Response.SendResponse(ex.Message);
            }
            return httpContext;
        }

        [RestRoute]
        public IHttpContext Main(IHttpContext httpContext)
        {
            // Fixed text showing the server is up.
            string message = "Allenia Wibukey API Running";
            httpContext.Response.SendResponse(message);
            return httpContext;
        }


    }
}
