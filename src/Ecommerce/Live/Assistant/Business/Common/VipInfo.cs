/*
 * Plain mutable record of an expiry time, remaining days and a type string. Nothing keeps these
 * three consistent.
 */
using System;

namespace Ecommerce.Live.Assistant.Business.Common
{
    public class VipInfo
    {
        public DateTime ExpireTime;
        public int RemainDays;
        public string VipType;
    }
}
