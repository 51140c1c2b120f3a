using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RentaRel.VersionServer.Query.Filtering;

namespace VTS2.Profiles.VersionServer
{
   /// <summary>
   /// This abstract class represents a generic VersionTag.
   /// </summary>
   public abstract class VersionTag
   {
      /// <summary>
      /// The type of the VersionTag.
      /// </summary>
      public string Type { get; set; }

      /// <summary>
      /// This method translates the VersionTag into the string representation.
      /// </summary>
      /// <returns>The string representation of the VersionTag.</returns>
      public abstract string GetString();

      /// <summary>
      /// This method creates a filter that will be used in the version server query.
      /// </summary>
      /// <returns>The filter.</returns>
      public abstract Filter GetFilter();

      /// <summary>
      /// Only nested classes can reach this private constructor, so the date tag is the only kind
      /// of VersionTag.
      /// </summary>
      private VersionTag()
      { }

      /// <summary>
      /// This method creates a VersionTag from a path.
      /// </summary>
      /// <param name="aPath">The path containing the version tag.</param>
      /// <returns>The version tag.</returns>
      public static VersionTag Create(Uri aPath)
      {
         // A path with no query carries no tag, and null means the latest version is wanted.
         if (String.IsNullOrEmpty(aPath.Query))
            return null;
         // Uri.Query keeps its leading '?', which is removed here; for example
         // "?D20240101120000000" becomes "D20240101120000000".
         string str = Uri.UnescapeDataString(aPath.Query).Remove(0, 1);
         if (str.StartsWith(VersionTagDate.TAG))
            return VersionTagDate.Create(str.Remove(0, VersionTagDate.TAG.Length));
         // A query that does not start with the date tag is rejected, and so is a date-tag query
         // with a malformed date, by VersionTagDate.Create.
         throw new ArgumentException("Błędny tag: " + str);
      }

      /// <summary>
      /// This method creates a VersionTag from a DateTime.
      /// </summary>
      /// <param name="aDate">The date the version tag will represent.</param>
      /// <returns>The version tag.</returns>
      public static VersionTag Create(DateTime aDate)
      {
         return new VersionTagDate(aDate);
      }

      /// <summary>
      /// This class represents a version tag based on a date.
      /// </summary>
      private class VersionTagDate : VersionTag
      {
         /// <summary>
         /// The tag for this type of version tag.
         /// </summary>
         public const string TAG = "D";

         public static VersionTagDate Create(string aVersion)
         {
            DateTime result;
            // Parsing needs exactly 17 digits, down to milliseconds, and uses the current culture
            // because the provider is null.
            if (DateTime.TryParseExact(aVersion, FORMAT, null, DateTimeStyles.None, out result))
               return new VersionTagDate(result);
            throw new ArgumentException("Błędny tag: " + TAG + aVersion);
         }

         public VersionTagDate(DateTime aDate)
         {
            _date = aDate;
         }

         public override Filter GetFilter()
         {
            // The filter range runs from the date to the same date, so it matches only that exact
            // modification time.
            return new ModificationDateTimeFilter(_date, _date);
         }

         public override string GetString()
         {
            // This uses the same format as Create, so GetString and the path parse round-trip at
            // millisecond precision.
            return TAG + _date.ToString(FORMAT);
         }

         private DateTime _date;
         private const string FORMAT = "yyyyMMddHHmmssfff";
      }
   }
}
