/*
 * A WPF validation rule for text fields: it checks the length first, then a character check or
 * range check chosen by ValidationType, and returns pass or fail with no error content.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace SafeGuard.WPFClient
{
    public class PortValidators : ValidationRule
    {
        /// <summary>
        /// The default of -1 sets no real lower bound, since no length is below it; MaximumLength
        /// is enforced only when it is positive.
        /// </summary>
        private int _minimumLength = -1;
        private int _maximumLength = -1;
        private ValidationTypes _ValidationType = ValidationTypes.AlphaNumeric;
        public enum ValidationTypes : int
        {
            UsernamePassword = 0,
            AlphaNumericWithDecimal = 1,
            AlphaNumeric = 2,
            NetworkPort = 3,
            SerialNumberOrIP = 4,
            SiteName = 5
        }
        public int MinimumLength
        {
            get { return _minimumLength; }
            set { _minimumLength = value; }
        }
        public int MaximumLength
        {
            get { return _maximumLength; }
            set { _maximumLength = value; }
        }
        public ValidationTypes ValidationType
        {
            get { return _ValidationType; }
            set { _ValidationType = value; }
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            bool good = true;
            string text = (value ?? string.Empty).ToString();
            // With Minimum 3 and Maximum 5, "ab" and "abcdef" fail here and "abcd" goes on to the
            // type check.
            if (text.Length < this.MinimumLength || (this.MaximumLength > 0 && text.Length > this.MaximumLength))
                good = false;

            if (good)
            {
                switch (this._ValidationType)
                {
                    case ValidationTypes.UsernamePassword:
                    case ValidationTypes.AlphaNumeric:
                        // Empty text fails in this case and in every IsAlphaNumeric case, because
                        // the helper starts from false and a loop over no characters never changes
                        // it.
                        good = IsAlphaNumeric((string)value, string.Empty);
                        break;
                    case ValidationTypes.AlphaNumericWithDecimal:
                    case ValidationTypes.SerialNumberOrIP:
                        good = IsAlphaNumeric((string)value, ".");
                        break;
                    case ValidationTypes.NetworkPort:
                        int port;
                        // Accepts only whole numbers from 1 to 65535: "8080" passes, while "0",
                        // "65536" and "80a" fail.
                        good = int.TryParse((string)value, out port) && port >= 1 && port <= 65535;
                        break;
                    case ValidationTypes.SiteName:
                        // Site names may hold letters, digits, spaces and the listed punctuation.
                        good = IsAlphaNumeric((string)value, ". ~`!@#$%^&*()_-+={}|[]\\:\";'<>?,./");
                        break;
                }
            }

            return new ValidationResult(good, null);
        }

        private bool IsAlphaNumeric(string value, string other_acceptable)
        {
            bool result = false;
            foreach (char c in value)
            {
                result = Char.IsLetterOrDigit(c) || other_acceptable.IndexOf(c) >= 0;
                if (!result) break;
            }
            return result;
        }
    }
}
