/*
 * Splits an X.509 subject string into a map from attribute names to values, honouring double
 * quotes so that commas inside quoted values do not end a part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client;

namespace DrateMex.Net.Client.Helpers
{
	public static class X509Helper
	{
		public static IDictionary<string, string> ParseSubject(string certSubject)
		{
			string tmp = "";
			// While true, commas are kept as value text and the closing quote is dropped.
			bool quoteOpened = false;
			List<string> parts = new List<string>();
			for(int i = 0; i < certSubject.Length; i++) {
					if (quoteOpened) {
							if (certSubject[i] == '"') {
									quoteOpened = false;
							}
							else {
									tmp += certSubject[i];
							}
					}
					else {
							if (certSubject[i] == ',') {
									parts.Add(tmp);
									tmp = "";
									// The space after the separator is not kept.
									if (i + 1 < certSubject.Length && certSubject[i + 1] == ' ')
										i++;
							}
							else if (certSubject[i] == '"') {
									if (quoteOpened) {
											quoteOpened = false;
									}
									else {
											quoteOpened = true;
									}
							}
							else {
									tmp += certSubject[i];
							}
					}
			}
			parts.Add(tmp);
			// Each part is split on '=' and only the first two pieces are used, so a part without
			// '=' throws, and a repeated name throws on the duplicate key; CN=Foo, O="A, B" gives
			// CN→Foo and O→A, B.
			return parts.Select(s => s.Split('=')).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
		}
	}
}
