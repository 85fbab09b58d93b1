/*
 * ObjectSpec is one entry of a serialized tree listing, held as XML attributes, whose Hash also
 * names its stored object.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Backup
{
	public class ObjectSpec
	{
		[XmlAttribute]
		public ObjectType Type;
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public string Hash;
	}

	public class HashMismatchException : Exception
	{
		public HashMismatchException(string message)
			: base(message)
		{
		}
	}
}
