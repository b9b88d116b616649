/*
 * Checks that a whole string, never null, matches a regular expression.
 */
using System;
using System.Text.RegularExpressions;

namespace TenetSDK.tenet.basics
{
    /**
    * @Class PatternCheck
    * @Description 正则表达式校验（整个字符串须匹配）
    */
    class PatternCheck
    {
        private Regex regex;

        public PatternCheck(String pattern)
        {
            // The group keeps both anchors around every alternative, so "a|b" does not match "ab".
            regex = new Regex("^(?:" + pattern + ")$");
        }

        public bool Check(String str)
        {
            return null != str && regex.IsMatch(str);
        }
    }
}
