// Stand-in for the maker's framework TELTATRO.IndexingKit (outside code that cannot be had): the Porter stemmer
// used to record the stems of search terms. Only the members the project calls.
//
// The stemmer follows the published algorithm: M. F. Porter, "An algorithm for suffix stripping", Program 14(3),
// 1980, pp. 130-137 (steps 1a to 5b with the rules as printed there). Like the author's own implementations, it
// leaves words of one or two letters as they are. Terms are lower-cased first.
using System;
using System.Linq;

namespace TELTATRO.IndexingKit
{
    /// <summary>The Porter stemmer for English words.</summary>
    public class Stemmer
    {
        private struct Rule
        {
            public Rule(string suffix, string replacement)
            {
                Suffix = suffix;
                Replacement = replacement;
            }

            public readonly string Suffix;
            public readonly string Replacement;
        }

        // Each list is ordered longest suffix first, so that the first suffix that matches is the longest one.
        private static readonly Rule[] smStep2Rules = Longest(new[]
        {
            new Rule("ational", "ate"), new Rule("tional", "tion"), new Rule("enci", "ence"), new Rule("anci", "ance"),
            new Rule("izer", "ize"), new Rule("abli", "able"), new Rule("alli", "al"), new Rule("entli", "ent"),
            new Rule("eli", "e"), new Rule("ousli", "ous"), new Rule("ization", "ize"), new Rule("ation", "ate"),
            new Rule("ator", "ate"), new Rule("alism", "al"), new Rule("iveness", "ive"), new Rule("fulness", "ful"),
            new Rule("ousness", "ous"), new Rule("aliti", "al"), new Rule("iviti", "ive"), new Rule("biliti", "ble"),
        });

        private static readonly Rule[] smStep3Rules = Longest(new[]
        {
            new Rule("icate", "ic"), new Rule("ative", ""), new Rule("alize", "al"), new Rule("iciti", "ic"),
            new Rule("ical", "ic"), new Rule("ful", ""), new Rule("ness", ""),
        });

        private static readonly string[] smStep4Suffixes = new[]
        {
            "al", "ance", "ence", "er", "ic", "able", "ible", "ant", "ement", "ment", "ent", "ion", "ou", "ism", "ate",
            "iti", "ous", "ive", "ize",
        }.OrderByDescending(s => s.Length).ToArray();

        private char[] mB;  // the word being stemmed
        private int mK;     // index of its last letter
        private int mJ;     // index of the last letter of the stem, set by Ends

        public Stemmer()
        {
        }

        /// <summary>Returns the stem of an English word.</summary>
        public string stemTerm(string term)
        {
            if (term == null)
            {
                throw new ArgumentNullException("term");
            }

            string word = term.ToLowerInvariant();
            if (word.Length <= 2)
            {
                return word;
            }

            mB = word.ToCharArray();
            mK = mB.Length - 1;
            Step1a();
            Step1b();
            Step1c();
            Step2();
            Step3();
            Step4();
            Step5a();
            Step5b();
            return new string(mB, 0, mK + 1);
        }

        #region Conditions
        /// <summary>A consonant is a letter other than a, e, i, o, u, and other than y preceded by a consonant.</summary>
        private bool IsConsonant(int i)
        {
            switch (mB[i])
            {
                case 'a':
                case 'e':
                case 'i':
                case 'o':
                case 'u':
                    return false;
                case 'y':
                    return i == 0 || !IsConsonant(i - 1);
                default:
                    return true;
            }
        }

        /// <summary>The measure m of the stem b[0..j]: the n in [C](VC){n}[V].</summary>
        private int Measure()
        {
            int n = 0;
            int i = 0;
            while (i <= mJ && IsConsonant(i))
            {
                i++;
            }
            while (i <= mJ)
            {
                while (i <= mJ && !IsConsonant(i))
                {
                    i++;
                }
                if (i > mJ)
                {
                    break;
                }
                n++;
                while (i <= mJ && IsConsonant(i))
                {
                    i++;
                }
            }
            return n;
        }

        /// <summary>*v*: the stem b[0..j] contains a vowel.</summary>
        private bool StemHasVowel()
        {
            for (int i = 0; i <= mJ; i++)
            {
                if (!IsConsonant(i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>*d: b[i-1..i] is a double consonant.</summary>
        private bool IsDoubleConsonant(int i)
        {
            return i >= 1 && mB[i] == mB[i - 1] && IsConsonant(i);
        }

        /// <summary>*o: b[i-2..i] is consonant-vowel-consonant and the last consonant is not w, x or y.</summary>
        private bool IsCvc(int i)
        {
            if (i < 2 || !IsConsonant(i) || IsConsonant(i - 1) || !IsConsonant(i - 2))
            {
                return false;
            }
            char c = mB[i];
            return c != 'w' && c != 'x' && c != 'y';
        }

        /// <summary>Whether b[0..k] ends with s; if so, j marks the end of the stem before it.</summary>
        private bool Ends(string s)
        {
            int length = s.Length;
            if (length > mK + 1)
            {
                return false;
            }
            int start = mK - length + 1;
            for (int i = 0; i < length; i++)
            {
                if (mB[start + i] != s[i])
                {
                    return false;
                }
            }
            mJ = mK - length;
            return true;
        }

        /// <summary>Replaces b[j+1..k] by s.</summary>
        private void SetTo(string s)
        {
            int length = s.Length;
            if (mJ + 1 + length > mB.Length)
            {
                Array.Resize(ref mB, mJ + 1 + length);
            }
            for (int i = 0; i < length; i++)
            {
                mB[mJ + 1 + i] = s[i];
            }
            mK = mJ + length;
        }
        #endregion

        #region Steps
        /// <summary>Step 1a: plurals. SSES -> SS, IES -> I, SS -> SS, S -> (nothing).</summary>
        private void Step1a()
        {
            if (Ends("sses"))
            {
                mK -= 2;
            }
            else if (Ends("ies"))
            {
                SetTo("i");
            }
            else if (mB[mK] == 's' && mK >= 1 && mB[mK - 1] != 's')
            {
                mK--;
            }
        }

        /// <summary>Step 1b: (m>0) EED -> EE; (*v*) ED -> ; (*v*) ING -> ; then tidy the stem.</summary>
        private void Step1b()
        {
            if (Ends("eed"))
            {
                if (Measure() > 0)
                {
                    mK--;
                }
                return;
            }

            if (!((Ends("ed") || Ends("ing")) && StemHasVowel()))
            {
                return;
            }

            mK = mJ;
            if (Ends("at"))
            {
                SetTo("ate");
            }
            else if (Ends("bl"))
            {
                SetTo("ble");
            }
            else if (Ends("iz"))
            {
                SetTo("ize");
            }
            else if (IsDoubleConsonant(mK))
            {
                char c = mB[mK];
                if (c != 'l' && c != 's' && c != 'z')
                {
                    mK--;
                }
            }
            else
            {
                mJ = mK;
                if (Measure() == 1 && IsCvc(mK))
                {
                    mK++;
                    if (mK >= mB.Length)
                    {
                        Array.Resize(ref mB, mK + 1);
                    }
                    mB[mK] = 'e';
                }
            }
        }

        /// <summary>Step 1c: (*v*) Y -> I.</summary>
        private void Step1c()
        {
            if (Ends("y") && StemHasVowel())
            {
                mB[mK] = 'i';
            }
        }

        /// <summary>Step 2: (m>0) double suffixes to single ones.</summary>
        private void Step2()
        {
            ApplyRules(smStep2Rules);
        }

        /// <summary>Step 3: (m>0) -ic-, -full, -ness etc.</summary>
        private void Step3()
        {
            ApplyRules(smStep3Rules);
        }

        /// <summary>Step 4: (m>1) removes the last suffix; ION only after S or T.</summary>
        private void Step4()
        {
            foreach (string suffix in smStep4Suffixes)
            {
                if (Ends(suffix))
                {
                    if (Measure() > 1 && (suffix != "ion" || (mJ >= 0 && (mB[mJ] == 's' || mB[mJ] == 't'))))
                    {
                        mK = mJ;
                    }
                    return;
                }
            }
        }

        /// <summary>Step 5a: (m>1) E -> ; (m=1 and not *o) E -> .</summary>
        private void Step5a()
        {
            if (Ends("e"))
            {
                int m = Measure();
                if (m > 1 || (m == 1 && !IsCvc(mK - 1)))
                {
                    mK--;
                }
            }
        }

        /// <summary>Step 5b: (m>1 and *d and *L) -> single letter.</summary>
        private void Step5b()
        {
            mJ = mK;
            if (mB[mK] == 'l' && IsDoubleConsonant(mK) && Measure() > 1)
            {
                mK--;
            }
        }

        /// <summary>Applies the rule with the longest matching suffix when the stem's measure is above 0.</summary>
        private void ApplyRules(Rule[] rules)
        {
            foreach (Rule rule in rules)
            {
                if (Ends(rule.Suffix))
                {
                    if (Measure() > 0)
                    {
                        SetTo(rule.Replacement);
                    }
                    return;
                }
            }
        }

        private static Rule[] Longest(Rule[] rules)
        {
            return rules.OrderByDescending(r => r.Suffix.Length).ToArray();
        }
        #endregion
    }
}
