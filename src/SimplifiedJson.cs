/*
 * Parses one level of JSON-like text into string pairs with a hand-written state machine, and
 * splits comma lists into integers. ConvertJson reads keys, quoted or bare, and values, which may
 * be quoted strings, bare tokens or bracketed blocks. A bracketed block keeps its inner text raw,
 * without the outer delimiters, so a value such as "[1,2,3]" comes back as "1,2,3", which
 * ConvertToIntArray can then split. Every value stays a string; nothing is unescaped or converted.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VdnTray
{
    public class SimplifiedJson
    {
        /// <summary>
        /// The parser moves from a key start, to its colon, to the value start, to the end of the
        /// value, and then back to a key start.
        /// </summary>
        enum ParseState
        {
            LOOK_FOR_START,
            LOOK_FOR_COLON,
            LOOK_FOR_VAL_START,
            LOOK_FOR_COMMA_END
        }

        /// <summary>
        /// Brackets and braces map to their closers; a quote and any other character map to
        /// themselves, so a quoted value ends at the next quote.
        /// </summary>
        private static char TerminateSymbolFor(char c)
        {
            switch (c)
            {
                case '[':
                    return ']';
                case '{':
                    return '}';
                default:
                    return c;
            }
        }

        private static bool BlockStart(char c)
        {
            return c == '[' || c == '{' || c == '\"';
        }

        /// <summary>
        /// Example: {"id": 7, "name": "x", "list": [1,[2]]} gives id → "7", name → "x" and list →
        /// "1,[2]".
        /// </summary>
        public static Dictionary<string, string> ConvertJson(string s)
        {
            Dictionary<string, string> dct = new Dictionary<string, string>();

            ParseState state = ParseState.LOOK_FOR_START;

            String key = "";
            String val = "";

            char terminator = default(char);

            Stack<char> extraBlocks = new Stack<char>();

            try
            {

                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (state == ParseState.LOOK_FOR_START)
                    {
                        // Apart from whitespace, braces, quotes and letters or digits, characters
                        // here are skipped, including the commas and closing braces between pairs.
                        if (Char.IsWhiteSpace(c))
                        {
                            //ignore white space
                        }
                        else if (c == '{')
                        {
                            // ignore for now
                            state = ParseState.LOOK_FOR_START;
                        }
                        else if (c == '\"')
                        {
                            state = ParseState.LOOK_FOR_COLON;
                            key = "";
                            val = "";
                            terminator = TerminateSymbolFor(c);
                        }
                        else if ((Char.IsLetterOrDigit(c)))
                        {
                            key = "";
                            val = "";
                            key += c;
                            terminator = default(char);
                            state = ParseState.LOOK_FOR_COLON;
                        }
                    }
                    else if (state == ParseState.LOOK_FOR_COLON)
                    {
                        // A closing quote clears the terminator, and a colon ends the key only
                        // when no quote is open, so a colon inside a quoted key is kept.
                        // Whitespace is dropped even inside quotes.
                        if (c == terminator)
                        {
                            terminator = default(char);
                        }
                        else if (c == ':' && terminator == 0)
                        {
                            state = ParseState.LOOK_FOR_VAL_START;
                            terminator = default(char);
                        }
                        else if (!Char.IsWhiteSpace(c))
                        {
                            key += c;
                        }
                    }
                    else if (state == ParseState.LOOK_FOR_VAL_START)
                    {
                        // The opening bracket, brace or quote is not added to val; only the
                        // matching terminator is remembered.
                        if (BlockStart(c))
                        {
                            state = ParseState.LOOK_FOR_COMMA_END;
                            terminator = TerminateSymbolFor(c);
                        }
                        else if ((Char.IsLetterOrDigit(c)) || c == '-')
                        {
                            val += c;
                            terminator = default(char);
                            state = ParseState.LOOK_FOR_COMMA_END;
                        }
                        else if (c == ',')
                        {
                            // empty val
                            state = ParseState.LOOK_FOR_START;
                            dct.Add(key,val);
                        }
                    }
                    else if (state == ParseState.LOOK_FOR_COMMA_END)
                    {
                        // A nested closer is popped and kept in val, so inner brackets stay
                        // balanced in the text.
                        if (extraBlocks.Count > 0 && c == extraBlocks.Peek())
                        {
                            extraBlocks.Pop();
                            if (key.Length > 0)
                            {
                                val += c;
                            }
                        }
                        else if (extraBlocks.Count == 0 && c == terminator)
                        {
                            dct.Add(key,val);
                            terminator = default(char);
                            key = "";
                        }
                        else if ((c == ',' || c == '}') && terminator == 0 && extraBlocks.Count == 0)
                        {
                            state = ParseState.LOOK_FOR_START;
                            if (key.Length > 0)
                            {
                                dct.Add(key, val);
                            }
                        }
                        else
                        {
                            // A nested '"' pushes '"' as its own closer, so the next quote pops
                            // it. Inside a quoted string a bracket or brace is plain text.
                            if (BlockStart(c) && terminator != '\"' && (extraBlocks.Count == 0 || extraBlocks.Peek() != '\"'))
                            {
                                extraBlocks.Push(TerminateSymbolFor(c));
                            }
                            if (key.Length > 0)
                            {
                                val += c;
                            }
                        }
                    }
                }
            }
            catch (ArgumentException)
            {
                // a duplicate key ends parsing; what was read so far is returned
            }

            return dct;
        }

        public static List<int> ConvertToIntArray(String s)
        {
            List<int> values = new List<int>();

            // Splits on commas with at most one whitespace character on each side, then trims each
            // part; a part that fails to parse becomes 0, so "1, 2,x" gives [1, 2, 0] and an empty
            // string gives [0].
            String[] parts = Regex.Split(s, "\\s?,\\s?");

            foreach (String val in parts)
            {
                try
                {
                    values.Add(Int32.Parse(val.Trim()));
                }
                catch (FormatException)
                {
                    values.Add(0);
                }
            }

            return values;
        }
    }
}
