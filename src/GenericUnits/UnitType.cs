/*
 * Kinds of exported unit, one per system folder the importer reads.
 */
namespace GenericUnits
{
    public enum UnitType
    {
        UDT,
        TagTable,
        CodeBlock
    }
}
