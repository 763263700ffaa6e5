/// <summary>
/// Pairs a flat bonus with a rate kept in thousandths (0.15f is stored as 150), and modifiers stack
/// by adding or subtracting both parts; Apply runs the same formula as KAttribute.Total but does
/// not clamp at zero.
/// </summary>
public class KAttributeModifier {
	public const int Scale = 1000;

	public KAttributeModifier(int flatValue, float rateValue)
	{
		flat = new KEInt(flatValue);
		// Convert.ToInt32 rounds to the nearest integer rather than truncating, so small float
		// error in rateValue*1000 still gives the intended whole number.
		rate = new KEInt(System.Convert.ToInt32(rateValue * 1000));
	}

	/// <summary>
	/// The type argument is not read: value is truncated to a flat bonus and the rate is zero.
	/// </summary>
	public KAttributeModifier(KAttributeModifierType type, float value) : this((int)value, 0)
	{
	}

	public float Rate {
		get {
			return (float)rate.Value / 1000f;
		}
	}

	public KEInt	flat;
	
	public KEInt	rate;

	// Attribute加法
	public void Plus(KAttributeModifier other){
		flat.Value = flat.Value+other.flat.Value;
		rate.Value = rate.Value+other.rate.Value;
	}

	// Attribute減法
	public void Minus(KAttributeModifier other){
		flat.Value = flat.Value-other.flat.Value;
		rate.Value = rate.Value-other.rate.Value;
	}

	public void Clear(){
		flat.Value = 0;
		rate.Value = 0;
	}

	public bool IsActive(){
		if(flat.Value==0&&rate.Value==0)
			return false;
		else
			return true;
	}

	public int Apply(int baseValue){
		return (int)(((long)baseValue+(long)flat.Value)*(1000+rate.Value)/1000);
	}

	public void Add(KAttributeModifier other){
		this.Plus(other);
	}

	public void Subtract(KAttributeModifier other){
		this.Minus(other);
	}

	public void Reset(){
		this.Clear();
	}
}
