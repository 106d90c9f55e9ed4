/*
 * One parsed product import row with its error and any duplicate match it found.
 */
namespace RalvaTec.Local.Shop;
public sealed record ProductImportRow(int Row,string Name,ProductEdit Product,string Error,string Field,
    bool Duplicate=false,Guid? ExistingId=null,long ExistingRevision=0);
