/*
 * Produces a PDF as a byte array from a given URI.
 */
using System;

namespace Oblelor.Server.Reports.Pdf
{
    public interface IPdfGenerator
    {
        byte[] FromUri(Uri uri);
    }
}
