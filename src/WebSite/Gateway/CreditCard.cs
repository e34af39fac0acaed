using System;
using System.Collections.Generic;
using Oblelor;
using Pos.Shared;

namespace WebSite.Gateway {
    /// <summary>
    /// Card details as entered by the user. The *Normalized properties give digit-only or padded
    /// forms, and Validate checks them before use.
    /// </summary>
    public class CreditCard {
        public string Number;
        public string Month;
        public string Year;
        public string Cvd;
        public string Name;

        /// <summary>
        /// Month "3" becomes "03"; a null month gives an empty string.
        /// </summary>
        public string MonthNormalized => Month?.PadLeft(2, '0') ?? string.Empty;
        public string NumberNoSpaces => Pos.Shared.Util.NumberOnly(Number) ?? string.Empty;
        /// <summary>
        /// A four-digit year keeps only its last two digits. Any other length is returned
        /// unchanged, so ExpirationStr is MMYY only for 2- or 4-digit years.
        /// </summary>
        public string YearNormalized {
            get {
                if (Year is null) return string.Empty;
                if (Year.Length != 4) return Year;
                return Year.Substring(2);
            }
        }
        public int YearAsInt => Util.StrToInt(Year);
        public int MonthAsInt => Util.StrToInt(Month);
        /// <summary>
        /// Add spaces every 4 digit. (replace all)
        /// </summary>
        public string NumberNormalized {
            get {
                var normal = NumberNoSpaces;
                // long.TryParse fails on empty input or more than 19 digits, and the digits are
                // then returned without spaces. A 15-digit number is grouped 4-4-4-3 and any other
                // length 4-4-4-4. Leading zeros dropped by the parse come back through the "0"
                // placeholders.
                if (long.TryParse(Pos.Shared.Util.NumberOnly(NumberNoSpaces), out long l))
                    normal = normal.Length == 15 ? $"{l:0000 0000 0000 000}" : $"{l:0000 0000 0000 0000}";
                return normal;
            }
        }
        public string CvdNormalized => Pos.Shared.Util.NumberOnly(Cvd) ?? string.Empty;
        public string ExpirationStr => MonthNormalized + YearNormalized;


        public CreditCard() { }

        /// <summary>
        /// Every argument is trimmed, so none may be null.
        /// </summary>
        public CreditCard(string name, string number, string year, string month, string cvd) {
            Name = name.Trim();
            Number = number.Trim();
            Year = year.Trim();
            Month = month.Trim();
            Cvd = cvd.Trim();
        }

        /// <summary>
        /// The checks run in this order and the first failure throws. Only the lengths of year and
        /// month are checked, not their values.
        /// </summary>
        public void Validate() {
            if (Name?.Length <= 2) {
                throw new OblelorValidationException("CreditCardNameInvalid", "The name of the creditcard is not entered");
            }

            if (!ValidateCardNumber()) {
                throw new OblelorValidationException("CreditCardNumberInvalid", "The card number contains an error");
            }

            // The year must have 2 or 4 characters; the month below must have 1 or 2.
            if (Year?.Length is < 2 or > 4 or 3) {
                throw new OblelorValidationException("CreditCardExpiration", "The credit card expiration year in invalid");
            }
            if (Month?.Length is < 1 or > 2) {
                throw new OblelorValidationException("CreditCardNameInvalid", "The name of the expiration month is invalid");
            }

            if (CvdNormalized.Length is < 3 or > 4) {
                throw new OblelorValidationException("CreditCardCVDInvalid", "The credit card verification number should have 3 or 4 digits");
            }
        }

        /// <summary>
        /// 1529 1234 1234 4533 => 1529 **** **** 4533
        /// </summary>
        public static string PartiallyHideCreditCardNumber(string number) {
            // More than 12 digits keeps the first and last four, always with three masked groups
            // whatever the length. Numbers with 12 or fewer digits are returned unmasked.
            var numericOnly = Util.NumberOnly(number);
            if (numericOnly?.Length > 12) {
                return numericOnly.Substring(0, 4) + " **** **** " + numericOnly.Substring(numericOnly.Length - 4);
            }
            return numericOnly;
        }

        /// <summary>
        /// Luhn check. Example: a 7 in a doubled position gives 14, which counts as 1 + 4 = 5.
        /// </summary>
        private bool ValidateCardNumber() {
            //    testnumber = {4125635583644525}
            //  For each second desimal (from the right) - multiply by 2
            //  If the result is 10 or more, add its figures together.
            //  Add the results to an array.
            //  Add the other figures of the test number to the array.
            //  The test number is valid if the sum is a multiple of 10.

            string test = NumberNoSpaces;
            // Only 15- and 16-digit numbers are accepted; other lengths fail before the checksum.
            if (test.Length is < 15 or > 16) {
                return false;
            }

            //  For each second desimal (from the right) - multiply by 2
            //  If the result is 10 or more, add its figures together.
            //  Add the results to an array.
            List<int> resultsForNumbersDoubled = new List<int>();
            int strLength = test.Length;
            // Starts at the second digit from the right, so the check digit itself is never
            // doubled.
            for (int i = strLength - 2; i >= 0; i -= 2) {
                var charValue = test[i];
                int intValue = int.Parse(charValue.ToString());
                int double_value = intValue * 2;
                resultsForNumbersDoubled.Add(double_value);
            }

            int sumOfResultsForDoubledNumbers = 0;
            foreach (int intValue in resultsForNumbersDoubled) {
                int result = 0;
                // A doubled digit is at most 18, so this sums two digits, which is the same as
                // subtracting 9.
                if (intValue > 9) {
                    int strValueLength = intValue.ToString().Length;
                    for (int j = 0; j < strValueLength; j++) {
                        result += int.Parse(intValue.ToString()[j].ToString());
                    }
                }
                else {
                    result = intValue;
                }
                sumOfResultsForDoubledNumbers += result;
            }

            //  Add the other figures of the test number to the array.
            int sumOfRemainingNumbers = 0;

            // The undoubled positions, including the rightmost check digit.
            for (int i = strLength - 1; i >= 0; i -= 2) {
                sumOfRemainingNumbers += int.Parse(test[i].ToString());
            }

            //  The test number is valid if the sum is a multiple of 10.
            return (sumOfRemainingNumbers + sumOfResultsForDoubledNumbers) % 10 == 0;
        }

        public string GetLast4Digits() {
            string numeric = NumberNoSpaces;
            // Numbers of four or fewer digits are returned whole.
            if (numeric.Length <= 4) return numeric;
            return numeric.Substring(numeric.Length - 4);
        }
    }
}
