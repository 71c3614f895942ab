/*
 * Looks up localized strings in the application resources by prefixing the key with the current
 * language, and falls back to the key itself when no resource exists.
 */
using System;
using System.Text;

using System.Windows.Forms;
using WebSocket.Json;

using PribeTix;

namespace PribeTix
{
    public static class ResourcesManager
    {
        private static string m_language;

        public static string Language
        {
            get { return m_language; }
            set { m_language = value; }
        }

        public static string GetString(string strId)
        {
            if (m_language != null)
            {
                // With Language "pt", "strExit" becomes "pt_strExit".
                strId = String.Format("{0}_{1}", m_language, strId);
            }

            String strRt = global::PribeTix.Properties.Resources.ResourceManager.GetString(strId);
            if (null == strRt)
            {
                // A missing resource returns the prefixed key, so callers never get null from
                // here.
                strRt = strId;
            }
            return strRt;
        }

        public static string GetDownloadInterfaceDescription(int interfaceCode)
        {
            // The code is written as four hex digits, so 161 looks up "strDownloadInterface_00A1".
            return GetString(String.Format("strDownloadInterface_{0}", interfaceCode.ToString("X4")));
        }

        public static string GetJsonStateDescription(STATE state)
        {
            string strRt;
            try
            {
                // IDENTIFIER_READ becomes "identifier read", then the title-cased
                // "IdentifierRead", then the key "strIdentifierRead".
                string strEnum = state.ToString().Replace('_', ' ').ToLower();
                strEnum = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(strEnum).Replace(" ", "");
                strEnum = "str" + strEnum;
                strRt = GetString(strEnum);
                // A result ending in the key means GetString fell back, so null marks a state with
                // no text.
                if (strRt.EndsWith(strEnum))
                {
                    strRt = null;
                }
            }
            catch (Exception exc)
            {
                strRt = exc.Message;
            }
            return strRt;
        }
    }
}
