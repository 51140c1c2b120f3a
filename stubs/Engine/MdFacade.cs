// Stand-in for the model engine's entry points: its version server registration, the facade that
// the model-designer profile registers, and the design manager and executor that it hands out.
using System;
using System.Collections.Generic;
using System.Linq;
using RentaRel.archITekt.Core.Api.Algorithms;
using RentaRel.archITekt.Core.Api.Algorithms.Selectors;
using RentaRel.Framework;
using RentaRel.VersionServer;
using RentaRel.VersionServer.Impl;

namespace VSoft.Algorithms.Engine
{
   public static class VersionServerRegistrations
   {
      /// <summary>Registers an in-memory version server when no version server service is registered yet.</summary>
      public static void RegisterWinVersionServer()
      {
         var container = ObjectBuilder.CurrentContainer;
         if (container.IsRegistered(typeof(IVersionServerService)))
            return;
         var server = new MemoryVersionServer();
         foreach (var type in new[] { typeof(IVersionServerService), typeof(VersionServerBase), typeof(IVersionServerBrowser), typeof(IVersionServerControl) })
            container.RegisterInstance(type, server);
      }
   }

   public class MdFacade : IMdFacade
   {
      public void RegisterDependencies()
      {
         // Nothing to register: the engine only resolves the version server service.
      }

      public IMdDesignManager CreateDesignManager() => new MdDesignManager();

      public IMdExecutor CreateRunnable(Guid a_versionId) => new MdExecutor(a_versionId);
   }

   /// <summary>Reads the schemas and attributes of a model by id.</summary>
   internal class MdDesignManager : IMdTableDesignManager
   {
      public string GetExtendedInputSchema(Guid a_versionId) => MdModel.Schema(MdModel.Read(a_versionId), "input")?.ToString();

      public string GetExtendedOutputSchema(Guid a_versionId) => MdModel.Schema(MdModel.Read(a_versionId), "output")?.ToString();

      public AttributeInfo[] GetAttributes(Guid a_versionId) => MdModel.ReadAttributes(MdModel.Read(a_versionId));
   }

   /// <summary>Runs a model, read when first used. Selectors are ignored: a version id names one content.</summary>
   internal class MdExecutor : IMdTableExecutor
   {
      private readonly Guid _id;
      private readonly Dictionary<Guid, MdModel> _models = new Dictionary<Guid, MdModel>();

      public MdExecutor(Guid a_id)
      {
         _id = a_id;
      }

      public IMdDataStructure CreateDataStructure(Guid a_versionId, IVersionSelector a_selector) => new DataGroup(Model(a_versionId).Dane);

      /// <summary>Sets the values of the first rule whose every when holds; no such rule sets nothing.</summary>
      public void Execute(IMdDataStructure a_data, IVersionSelector a_selector)
      {
         var dane = (DataGroup)a_data;
         var rule = Match(dane);
         if (rule == null)
            return;
         foreach (var set in rule.Sets)
            dane.Find(set.Groups, true).Set(set.Field, set.Value);
      }

      /// <summary>Writes the first matching rule's value of the attribute (null when it sets none) into table/output.</summary>
      public void ExecuteGetAttribute(IMdDataStructure a_data, Guid a_attributeId, IVersionSelector a_selector)
      {
         var dane = (DataGroup)a_data;
         string value = null;
         Match(dane)?.Attributes.TryGetValue(a_attributeId, out value);
         dane.Table(Model(_id).AttributeKind(a_attributeId)).Set("output", value);
      }

      private Rule Match(DataGroup a_dane) =>
         Model(_id).Rules.FirstOrDefault(r => r.Whens.All(w => a_dane.Find(w.Groups, false)?.Holds(w.Field, w.Value) ?? w.Value == null));

      private MdModel Model(Guid a_id)
      {
         if (!_models.TryGetValue(a_id, out var model))
            _models[a_id] = model = MdModel.Load(a_id);
         return model;
      }
   }
}
