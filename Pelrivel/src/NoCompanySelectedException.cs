/*
 * Raised by company-scoped Settings lookups when no company id is set.
 */
using System;

namespace Pelrivel
{
    public class NoCompanySelectedException : Exception
    {
        public NoCompanySelectedException() : base()
        {

        }
    }
}
