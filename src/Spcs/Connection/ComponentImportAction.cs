/*
 * Chooses whether an import may create records, update existing ones, or both.
 */
namespace Selletec.ErpLink.VismaSpcs
{
	internal enum ComponentImportAction
	{
		OnlyCreate,
		OnlyUpdate,
		CreateOrUpdate
	}
}
