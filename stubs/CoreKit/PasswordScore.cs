// Stand-in for the maker's general framework TELTATRO.CoreKit (outside code that cannot be had): password strength.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TELTATRO.CoreKit
{
    public enum PasswordScore
    {
        Blank,
        VeryWeak,
        Weak,
        Medium,
        Strong,
        VeryStrong,
    }

    public static class PasswordScoreUtil
    {
        /// <summary>One point each for a length of 8 and of 12, mixed case, a digit and a symbol (a short password scores at most Weak).</summary>
        public static PasswordScore CheckingPasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return PasswordScore.Blank;
            }
            int score = 1;
            score += password.Length >= 8 ? 1 : 0;
            score += password.Length >= 12 ? 1 : 0;
            score += password.Any(char.IsLower) && password.Any(char.IsUpper) ? 1 : 0;
            score += password.Any(char.IsDigit) ? 1 : 0;
            score += password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0;
            if (password.Length < 6)
            {
                score = System.Math.Min(score, (int)PasswordScore.Weak);
            }
            return (PasswordScore)System.Math.Min(score, (int)PasswordScore.VeryStrong);
        }

        public static string GetPasswordScoreString(PasswordScore score)
        {
            switch (score)
            {
                case PasswordScore.Blank: return "Blank";
                case PasswordScore.VeryWeak: return "Very weak";
                case PasswordScore.Weak: return "Weak";
                case PasswordScore.Medium: return "Medium";
                case PasswordScore.Strong: return "Strong";
                default: return "Very strong";
            }
        }

        public static Dictionary<PasswordScore, Color> GetDefaultScoreColors()
        {
            return new Dictionary<PasswordScore, Color>
            {
                { PasswordScore.Blank, Color.Gray },
                { PasswordScore.VeryWeak, Color.Red },
                { PasswordScore.Weak, Color.OrangeRed },
                { PasswordScore.Medium, Color.DarkOrange },
                { PasswordScore.Strong, Color.YellowGreen },
                { PasswordScore.VeryStrong, Color.Green },
            };
        }
    }
}
