using System.Collections.Specialized;
using System.Text.RegularExpressions;
namespace Gartelix.Common
{
    public class ArgumentsParser
    {
        private StringDictionary Parameters;

        public ArgumentsParser(string[] Args)
        {
            // With null args, Parameters stays null and the indexer throws.
            if (Args == null)
                return;

            Parameters = new StringDictionary();
            // The split is at most 3 parts: an optional leading -, -- or / prefix (giving an empty
            // first part), the name, and a value after the first '=' or ':'. Example: /p:"a:b"
            // gives ["", "p", "\"a:b\""].
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Strips one optional quote at each end of the value.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" /param4=happy -param5 '--=nice=--'
            foreach (string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:). A token without that prefix is a value, even
                // when it holds ':' or '=', as in C:\data or http://host/?a=b.
                Parts = (Txt.StartsWith("-") || Txt.StartsWith("/")) ? Spliter.Split(Txt, 3) : new string[] { Txt };

                switch (Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // A bare value is attached to the pending parameter. The first occurrence
                        // of a name wins and later duplicates are dropped.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                if (!Parameters.ContainsKey(Parameter))
                    Parameters.Add(Parameter, "true");
            }
        }


        /// <summary>
        /// The StringDictionary is case-insensitive; a name that is absent returns null.
        /// </summary>
        public string this[string Param]
        {
            get
            {
                return (Parameters[Param]);
            }
        }

        /// <summary>
        /// Recognises only "--" switches; other tokens are skipped unless they follow one. Keys
        /// ignore case. A switch followed by a non-"--" token takes that token as its value, for
        /// example "--job x --silent" gives job=x, silent=true. A duplicate key overwrites the
        /// earlier one.
        /// </summary>
        public static HybridDictionary Parse(string[] args)
        {
            HybridDictionary parameters = new HybridDictionary(true);

            // null == no command line parameters
            if (args == null)
            {
                return parameters;
            }

            // look for command-line parameters of the form:
            //      --param1
            // or
            //      --param1 param1value

            int count = args.Length;
            for (int i = 0; i < count; i++)
            {
                string arg = args[i];
                if (arg.StartsWith("--"))
                {
                    // "--param" should be last argument or not followed by another "--param"
                    if (((i + 1) == count) || args[i + 1].StartsWith("--"))
                    {
                        parameters[arg.Substring(2)] = true;
                    }
                    else
                    {
                        // command line: --param this ==> associates "param" with the value "this"
                        parameters[arg.Substring(2)] = args[i + 1];
                        i++;
                    }
                }
            }

            return parameters;
        }

    }
}
