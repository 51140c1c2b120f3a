/*
 * Plugs the algorithm operation into SchemaMapInPlace: the factory makes one extension per map,
 * and Clone binds a copy to the new map with the same factory. The extension adds no runner and no
 * after-map work. FixOperations hands each add or removal of operations to
 * QueryOperationBase.MoveAddResolveOpsUp with CallModelDesignerOp as the type parameter.
 */
using System.Collections.Generic;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Map.Operations;

namespace VTS2.Profiles.ModelDesigner.Data.Map
{
	public class VmdSmipExtensionFactory : ISmipExtensionFactory
	{
		public ISmipExtension Create(SchemaMapInPlace a_mapInPlace)
		{
			return new VmdSmipExtension(this, a_mapInPlace);
		}

	}

	public class VmdSmipExtension : ISmipExtension
	{
		readonly SchemaMapInPlace _smip;
		public ISmipExtensionFactory Factory { get; }

		public VmdSmipExtension(VmdSmipExtensionFactory a_factory, SchemaMapInPlace a_smip)
		{
			Factory = a_factory;
			_smip = a_smip;
		}

		#region required methods
		public ISmipRunnerExtension CreateRunner(SchemaMapInPlace.Runner a_runner)
		{
			return null;
		}

		public void AfterSchemaMap(RecordSpec a_rec) { }

		public ISmipExtension Clone(SchemaMapInPlace a_newSmip) => new VmdSmipExtension((VmdSmipExtensionFactory)Factory, a_newSmip);
		#endregion

		public bool FixOperations(bool a_isAdding, RecordSpec a_opSchema, List<SimpleSchemaOperation> a_affectedOps)
		{
			return QueryOperationBase.MoveAddResolveOpsUp<CallModelDesignerOp>(a_isAdding, _smip, a_opSchema, a_affectedOps);
		}
	}
}
