// Stand-in for the model engine's API (RentaRel.archITekt.Core.Api): the facade that the engine
// registers, its design and run interfaces, and the data structures a model runs on.
using System;
using System.Collections.Generic;

namespace RentaRel.archITekt.Core.Api.Algorithms
{
   public interface IMdFacade
   {
      void RegisterDependencies();
      IMdDesignManager CreateDesignManager();
      IMdExecutor CreateRunnable(Guid a_versionId);
   }

   public interface IMdDesignManager
   {
      string GetExtendedInputSchema(Guid a_versionId);
      string GetExtendedOutputSchema(Guid a_versionId);
   }

   public interface IMdTableDesignManager : IMdDesignManager
   {
      AttributeInfo[] GetAttributes(Guid a_versionId);
   }

   /// <summary>An attribute of a decision table.</summary>
   public class AttributeInfo
   {
      public Guid Id { get; set; }
      public string Name { get; set; }
      public string Type { get; set; }
   }

   public interface IMdExecutor
   {
      IMdDataStructure CreateDataStructure(Guid a_versionId, Selectors.IVersionSelector a_selector);
      void Execute(IMdDataStructure a_data, Selectors.IVersionSelector a_selector);
   }

   public interface IMdTableExecutor : IMdExecutor
   {
      void ExecuteGetAttribute(IMdDataStructure a_data, Guid a_attributeId, Selectors.IVersionSelector a_selector);
   }

   /// <summary>The data of one model run: groups by name, single or in lists.</summary>
   public interface IMdDataStructure
   {
      IMdDataGroup GetDataGroup(string a_name);
      IList<IMdDataGroup> GetDataGroups(string a_name);
      IMdDataGroup CreateNewInstance(string a_name);
      void AddDataGroupToList(string a_name, IMdDataGroup a_group);
      DateTime? GetDateValue(string a_field);
      string ToXml();
   }

   /// <summary>A group of a data structure: its own fields, and groups below it.</summary>
   public interface IMdDataGroup : IMdDataStructure
   {
      string GetStringValue(string a_field);
      decimal? GetDecimalValue(string a_field);
      Guid? GetGuidValue(string a_field);
      bool? GetBooleanValue(string a_field);
      void SetValue(string a_field, string a_value);
      void SetValue(string a_field, decimal a_value);
      void SetValue(string a_field, DateTime a_value);
      void SetValue(string a_field, Guid a_value);
      void SetValue(string a_field, bool a_value);
   }
}

namespace RentaRel.archITekt.Core.Api.Algorithms.Selectors
{
   /// <summary>Chooses which version of a model is in force.</summary>
   public interface IVersionSelector
   {
   }

   /// <summary>Chooses the version in force on a date.</summary>
   public class DateVersionSelector : IVersionSelector
   {
      public DateVersionSelector(DateTime a_date)
      {
         Date = a_date;
      }

      public DateTime Date { get; }
   }
}

namespace RentaRel.archITekt.Core.Api.General
{
   internal static class NamespacePlaceholder
   {
   }
}
