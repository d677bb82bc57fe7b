// UI Helper
using System;


namespace pelroVo.Helpers
{
    /// <summary>
    /// Formats dates and times for display, using day-first layouts when the language code is "FR"
    /// in any letter case and year-first layouts for any other code, and turns escaped newlines
    /// into real line breaks for message boxes. The string overloads parse their input and then
    /// hand off to the DateTime overloads, throwing a plain Exception when parsing fails.
    /// </summary>
    public static class UI_Helper
    {
        public static string Get_Date_As_String(DateTime pDate, string pLanguage, bool pWith_Time)
        {
            // A null pLanguage throws here, because ToUpper is called before the comparison.
            if (pLanguage.ToUpper() == "FR")
            {
                if (pWith_Time) return pDate.ToString("dd/MM/yyyy HH:mm:ss"); else return pDate.ToString("dd/MM/yyyy");
            }
            else
            {
                if (pWith_Time) return pDate.ToString("yyyy/MM/dd HH:mm:ss"); else return pDate.ToString("yyyy/MM/dd");
            }
        }
        public static string Get_Date_As_String(string pDate, string pLanguage, bool pWith_Time)
        {
            // This TryParse overload reads the text using the current culture's conventions.
            if (!(DateTime.TryParse(pDate, out DateTime l_Date))) throw new Exception("DateTime format error");
            return Get_Date_As_String(l_Date, pLanguage, pWith_Time);
        }
        
        public static string Get_Time_As_String(DateTime pDate, string pLanguage, bool pWith_Seconds)
        {
            if (pWith_Seconds) return pDate.ToString("HH:mm:ss"); else return pDate.ToString("HH:mm");
        }
        public static string Get_Time_As_String(string pDate, string pLanguage, bool pWith_Seconds)
        {
            if (!(DateTime.TryParse(pDate, out DateTime l_Date))) throw new Exception("DateTime format error");
            return Get_Time_As_String(l_Date, pLanguage, pWith_Seconds);
        }

        public static string Get_Date_Format(string pLanguage)
        {
            if (pLanguage.ToUpper() == "FR")
            {
                return "dd/MM/yyyy";
            }
            else
            {
                return "yyyy/MM/dd";
            }
        }

        public static string Get_Formatted_String_For_MessageBox(string pMessage)
        {
            // Replaces the two-character sequence backslash plus n with a newline, so text stored
            // as "Line1\nLine2" shows as two lines.
            return pMessage.Replace("\\n", "\n");
        }
    }




}
