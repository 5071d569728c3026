/*
 * Empty subclass of BillRelationFileEntity that adds no members of its own.
 */
using Mirero.BillFiles;

namespace Saas.Tenants.File.Share.Do
{
    public class RelationFileDo : BillRelationFileEntity
    {
    }
}
