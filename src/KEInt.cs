/// <summary>
/// Keeps an int as a long shifted left by a shift drawn from KProbability on every write, and reads
/// shift it back.
/// </summary>
public class KEInt {
	public KEInt(int initialValue){
		Value = initialValue;
	}

	public  int Value {
		get {
			return (int)(encodedValue >> shift);
		}
		set {
			shift=(byte)KProbability.number(1, 32);
			encodedValue = (long)value << shift;
		}
	}

	public int IntValue {
		get {
			return Value;
		}
		set {
			Value = value;
		}
	}

	private long	encodedValue;
	private byte	shift;	

}
