/// <summary>
/// How a KAttributeModifier built from a type and a value applies the value: KAMT_VALUE adds it as
/// a flat amount.
/// </summary>
public enum KAttributeModifierType
{
	KAMT_VALUE
}
