/*
 * Validates NPC identifiers: positive decimal integers, a few fixed names, npc- slugs of 1 to 70
 * characters, or new- followed by exactly 32 lowercase hex digits.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Veldador.Game {
 // 32-bit signed positive range, with no leading zero and no sign
 public static class NpcNumericIdentity {
	public static bool CanExport(string value)=>TryParse(value,out _)||
	  value=="lenore"||value=="valentin"||value=="caretaker"||value=="neighbor-mira"||value=="neighbor-silas"||
	  Regex.IsMatch(value??"",@"\Anpc-[a-zA-Z0-9_-]{1,70}\z")||Regex.IsMatch(value??"",@"\Anew-[a-f0-9]{32}\z");
	public static bool TryParse(string value,out int number) {
		number=0;
		// The length cap and digit loop reject input before parsing; "2147483648" still fails int
		// parsing and "0" fails the leading-zero test.
		if(string.IsNullOrEmpty(value)||value.Length>10||value[0]=='0')return false;
		foreach(char c in value)if(c<'0'||c>'9')return false;
		return int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out number)&&number>0;
	}
 }
}
