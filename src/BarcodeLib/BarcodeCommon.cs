using System;
using System.Collections.Generic;
using System.Linq;

namespace BarcodeLib
{
    /// <summary>
    /// Base class for barcode encoders. It keeps the raw input and a list of error messages that
    /// callers can read after a failure.
    /// </summary>
    internal abstract class BarcodeCommon
    {
        /// <summary>
        /// Checks a string to ensure it is numeric.
        /// </summary>
        protected bool CheckNumericOnly(String rawData)
        {
            bool blnReturnValue = false;

            // Null, empty or whitespace-only input returns false before any digit test.
            // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
            if (!String.IsNullOrWhiteSpace(rawData))
            {
                if (rawData.All(char.IsDigit))
                {
                    blnReturnValue = true;
                }
            }

            return blnReturnValue;
        }

        #region Declarations

        /// <summary>
        /// Stores the raw data passed into the encode function.  This may not be the actual data encoded for barcodes like UPC-A, UPC-E and JAN13
        /// </summary>
        protected String Raw_Data = "";
        protected List<string> _Errors = new List<string>();

        #endregion

        #region Functions
        /// <summary>
        /// Returns the data passed in as a string.
        /// </summary>
        public String RawData
        {
            get { return Raw_Data; }
        }

        /// <summary>
        /// Returns all errors that occured during the barcode generation process
        /// </summary>
        public List<String> Errors
        {
            get { return _Errors; }
        }
        /// <summary>
        /// Generates an error
        /// </summary>
        /// <param name="ErrorMessage"></param>
        public void Error(String ErrorMessage)
        {
            _Errors.Add(ErrorMessage);
            // The message is recorded and then thrown, so the caller never continues past an Error
            // call.
            throw new Exception(ErrorMessage);
        }

        /// <summary>
        /// Checks to see if the input string is numeric only.
        /// </summary>
        /// <param name="input">String to check</param>
        /// <returns>Returns true if the string contains only digits, otherwise false</returns>
        public bool IsNumeric(string input)
        {
            try
            {
                foreach (Char c in input)
                {
                    if (!Char.IsDigit(c))
                        return false;
                }
                // An empty string has no non-digits, so the length check makes it false. A null
                // input throws inside foreach, and the catch turns that into false.
                return input.Length > 0;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
