/*
 * Turns a list of programming attributes into a DataMatrix barcode image. EncodeParameters picks
 * one scheme for the whole list: N6 if any attribute has ZType S or A, N0 otherwise. It then joins
 * the per-attribute encodings behind that two-character prefix into _encodedParams. GetBarcode
 * renders whatever _encodedParams holds at that moment, so a constructor, SetParameters or
 * GenerateBitmap has to set it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IEC16022Sharp;
using RaptorCommon;

namespace RaptorService
{
	class ProgrammingBarcode
	{
		private string _encodedParams;
		private List<ProgrammingAttribute> _parameterList;
		private const string NType0Prefix = "N0";
		private const string NType6Prefix = "N6";
		private const int Page1MinBound = 0;
		private const int Page1MaxBound = 255;
		private const int Page2MinBound = 256;
		private const int Page2MaxBound = 511;
		private const int Page3MinBound = 512;
		private const int Page3MaxBound = 767;
		private const int Page4MinBound = 768;
		private const int Page4MaxBound = 1023;

		/// <summary>
		/// Keeps an already encoded string unchanged; no attribute list is stored, so nothing gets
		/// re-encoded.
		/// </summary>
		public ProgrammingBarcode(string encode_string)
		{
			_encodedParams = encode_string;
		}

		public ProgrammingBarcode(List<ProgrammingAttribute> attributes)
		{
			_parameterList = attributes;
			EncodeParameters();
		}

		public void SetParameters(List<ProgrammingAttribute> attributes)
		{
			_parameterList = attributes;
			EncodeParameters();
		}

		public Bitmap GenerateBitmap(List<ProgrammingAttribute> attributes)
		{
			_parameterList = attributes;
			EncodeParameters();
			return GetBarcode();
		}

		public Bitmap GetBarcode()
		{
			DataMatrix matrix = new DataMatrix(_encodedParams, EncodingType.Text);
			return DMImgUtility.SimpleResizeBmp(matrix.Image, 5, 50);
		}

		public string GetEncodedString()
		{
			return _encodedParams;
		}

		private string EncodeParameters()
		{
			// A null list leaves the previous _encodedParams in place rather than clearing it.
			if (_parameterList == null)
			{
				return string.Empty;
			}

			//Determine barcode type
			bool textBarcodeType = _parameterList.Count(entry => entry.attrib.ZType != null &&
																 (entry.attrib.ZType == "S" ||
																  entry.attrib.ZType == "A")) > 0;
			List<string> encodeList = new List<string>();

			foreach (ProgrammingAttribute attribute in _parameterList)
			{
				if (textBarcodeType)
				{
					encodeList.Add(GetN6Encoding(attribute));
				}
				else
				{
					encodeList.Add(GetN0Encoding(attribute));
				}
			}

			// The prefix is applied after every entry has been encoded, so a list that mixes S or
			// A with numeric types encodes every entry in N6 form.
			_encodedParams = textBarcodeType ? NType6Prefix : NType0Prefix;
			foreach (string item in encodeList)
			{
				_encodedParams = _encodedParams + item;
			}

			return _encodedParams;
		}

		private string GetN0Encoding(ProgrammingAttribute entry)
		{
			string tagValue = string.Empty;
			// Only the low 12 bits of the ID are kept, written as three upper-case hex digits; for
			// example, ID 1234 is 0x4D2, which gives "4D2".
			string encodedString = (int.Parse(entry.attrib.ID) & 0xFFF).ToString("X").PadLeft(3, '0');

			tagValue = EncodeValue(entry);

			// An attribute whose value can't be resolved adds nothing, not even its ID.
			if (tagValue.Length > 0)
			{
				encodedString = encodedString + tagValue;
				return encodedString;
			}

			return "";
		}

		private string GetN6Encoding(ProgrammingAttribute entry)
		{
			int tagId = int.Parse(entry.attrib.ID);
			// IDs 98 to 109 are always tagged B, whatever their own ZType is.
			string tagType = (tagId >= 98 && tagId <= 109) ? "B" : entry.attrib.ZType;

			string encodedString = tagType + (tagId & 0xFFF).ToString("X").PadLeft(3, '0');

			if (tagType == "S" || tagType == "A")
			{
				if (tagType == "S")
				{
					// Pads the value with spaces to Size minus one characters and writes the
					// result back onto the caller's attribute; a longer value is left unchanged.
					entry.Value = entry.Value.PadRight(int.Parse(entry.attrib.Size) - 1, ' ');
				}

				// The text layout is the length in two hex digits, then "00", then the text; for
				// example, ZType S, ID 10, Size 5 and value "AB" give "S00A" + "04" + "00" + "AB
				// ".
				encodedString = encodedString + entry.Value.Length.ToString("X").PadLeft(2, '0');
				encodedString = encodedString + "00";
				encodedString = encodedString + entry.Value;
			}
			else
			{
				if (tagType == "B")
				{
					encodedString = encodedString + EncodeValue(entry).PadLeft(2, '0');
				}
				else
				{
					encodedString = encodedString + EncodeValue(entry);
				}
			}

			return encodedString;
		}

		private string EncodeValue(ProgrammingAttribute entry)
		{
			int temp = -1;
			string encodedString = string.Empty;

			if (Regex.IsMatch(entry.Value, "^[0-9]+$")) //if entry.Value is a number
			{
				temp = int.Parse(entry.Value);
			}
			else if (Regex.IsMatch(entry.Value, "^0x[0-9a-fA-F]+$")) //else if entry.Value is an Hex number
			{
				temp = int.Parse(entry.Value.Substring(2), NumberStyles.HexNumber);
			}
			else
			{
				temp = ConvertValueToInt(entry);
			}

			// A result of -1 means the value was not resolved and produces an empty string. Type B
			// becomes two hex digits and W four (300 as W gives "012C"); any other type becomes
			// plain decimal.
			if (temp != -1)
			{
				if (entry.attrib.ZType == "B")
				{
					encodedString = temp.ToString("X").PadLeft(2, '0');
				}
				else if (entry.attrib.ZType == "W")
				{
					encodedString = temp.ToString("X").PadLeft(4, '0');
				}
				else
				{
					encodedString = temp.ToString();
				}
			}

			return encodedString;
		}

		private int ConvertValueToInt(ProgrammingAttribute input)
		{
			// Enumerated names are checked first, by exact case-sensitive text, and return that
			// entry's numeric value.
			if (input.attrib.En != null)
			{
				foreach (En entry in input.attrib.En)
				{
					if (entry.Text == input.Value)
					{
						return int.Parse(entry.Value);
					}
				}
			}
			// Otherwise true or enable map to 1 and false or disable map to 0, in any letter case;
			// anything else returns -1.
			switch (input.Value.ToLower())
			{
				case "true":
					return 1;
				case "false":
					return 0;
				case "enable":
					return 1;
				case "disable":
					return 0;
			}
			return -1;
		}
	}
}
