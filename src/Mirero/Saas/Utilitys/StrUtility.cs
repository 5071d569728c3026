/*
 * String helpers.
 */
using System.Text.RegularExpressions;

namespace Mirero.Saas.Utilitys
{
    public static class StrUtility
    {
        /// <summary>
        /// 是否含有汉字
        /// </summary>
        public static bool HasChinese(string str)
        {
            // One character between U+4E00 and U+9FA5 is enough, so "abc中" gives true. A null
            // string gives false.
            return str != null && Regex.IsMatch(str, @"[\u4e00-\u9fa5]");
        }
    }
}
