/*
 * Key press state: Up is 0, Down is 1.
 */
using System.CodeDom.Compiler;

namespace RawInputProcessor
{
	public enum KeyPressState
	{
		Up = 0,
		Down = 1
	}
}
