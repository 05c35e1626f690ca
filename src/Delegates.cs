/*
 * Shared callback signatures: the names ending in Void return nothing, while the rest return a
 * Task the caller can await; CrsDelegateVoid has the shape of CrsUI.OnCrsEditReturn.
 */
using System.Threading.Tasks;

public delegate void BoolDelegateVoid(bool success);

public delegate Task CredentialsDelegate(string username, string password, bool rememberMe);

public delegate void CrsConversionDelegateVoid(CrsConversion crsConversion);

public delegate void CrsDelegateVoid(Crs crs);

public delegate void FloatDelegateVoid(float number);

public delegate Task IntDelegate(int number);

public delegate void StringBoolDelegateVoid(string text, bool busy);

public delegate Task StringDelegate(string text);

public delegate Task TripleStringDelegate(string text1, string text2, string text3);

public delegate Task VoidDelegate();
