using System;

namespace Mimerex.Monitoring
{
    /// <summary>
    /// Run time of one product in one month column of ProductUsage, summed by EventReader.
    /// </summary>
    internal class ProductUsageInfo
    {
        public int ProductId;
        public TimeSpan UsageTime;
        public int MonthNumber;

        public ProductUsageInfo(int productId, TimeSpan usageTime, int monthNumber)
        {
            ProductId = productId;
            UsageTime = usageTime;
            MonthNumber = monthNumber;
        }
    }
}
