/// <summary>
/// Holds an integer stat with its base in a KEInt and an optional modifier; Total applies the
/// modifier and returns zero for any result below one.
/// </summary>
public class KAttribute {
	public KAttribute(int initialValue,bool hasModifier = true){
		baseValue = new KEInt(initialValue);
		if(hasModifier){
			modifier = new KAttributeModifier(0,0.0f);
		}
	}

	public int BaseValue{
		get{
			return baseValue.Value;
		}
		set{
			baseValue.Value=value;
		}
	}

	public int Total ()
	{
		int tempTotal;
		if(modifier == null){
			tempTotal = baseValue.Value;
		}else{
			// Example: base 100, flat 20, rate 150 gives 120*1150/1000 = 138; the long math keeps
			// the product from overflowing int.
			tempTotal = (int)(((long)baseValue.Value+(long)modifier.flat.Value)*(1000+modifier.rate.Value)/1000);
		}
		if (tempTotal>0)
			return tempTotal;
		else
			return 0;
	}

	public KEInt baseValue;
	public KAttributeModifier modifier;
}
