/*
 * Pairs a UTC DateTime with its tick count. Equality, hashing and ==/!= use the ticks alone, so
 * values built from either constructor compare as the same instant.
 */
using System;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.Utils;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan.Merge
{
	internal struct DateTimeUtcTicks
	{
		public DateTime DateTime;
		public long     Ticks;

		public DateTimeUtcTicks(DateTime dt)
		{
			// ToUniversalTime treats an Unspecified kind as local time, so only a Utc input keeps
			// its ticks unchanged.
			DateTime = dt.ToUniversalTime();
			Ticks    = DateTime.Ticks;
		}

		public DateTimeUtcTicks(long ticks)
		{
			Ticks    = ticks;
			DateTime = new DateTime(ticks, DateTimeKind.Utc);
		}

		#region Overrides

		public override bool Equals(object obj)
		{
			if(!(obj is DateTimeUtcTicks))
			{
				return false;
			}

			return Equals((DateTimeUtcTicks)obj);
		}

		private bool Equals(DateTimeUtcTicks other)
		{
			return Ticks == other.Ticks;
		}

		public override int GetHashCode()
		{
			return Ticks.GetHashCode();
		}

		public override string ToString()
		{
			return DateTime.ToString();
		}

		#endregion

		#region Overloads

		public static bool operator ==(DateTimeUtcTicks dt1, DateTimeUtcTicks dt2)
		{
			return dt1.Equals(dt2);
		}

		public static bool operator !=(DateTimeUtcTicks dt1, DateTimeUtcTicks dt2)
		{
			return !dt1.Equals(dt2);
		}

		#endregion
	}

}
