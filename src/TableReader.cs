/*
 * Parses tab-separated text tables. A header line starting with '@' lists the column types
 * (@index, @int, @float, @string). Each later line becomes a Line of boxed values stored at its
 * @index value, or at its row ordinal when there is no index column. The second ParseTextInput
 * copies those values onto the public fields of an I_TableStructure type through reflection, in
 * the order given by GetFieldsOrder. MoveToNextLine and MoveToNextWord advance a shared character
 * cursor through the text.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

public class TableReader
{
	
    public enum E_DataType
    {
		E_DT_ERROR,
        E_DT_STRING,
        E_DT_INT,
        E_DT_FLOAT,
        E_DT_INDEX,
    };
    
	
	/// <summary>
	/// GetFieldsOrder names the fields in column order, leaving out the index column.
	/// </summary>
	public interface I_TableStructure
	{
		String[] GetFieldsOrder();
	}
	
	//***************************************************************
	public class Line
	{		
		public object[] m_Members;
	}
	
	//***************************************************************
	public class Table
	{
        /// <summary>
        /// Holds one entry per header column, including the index column, whereas each Line's
        /// members leave that column out.
        /// </summary>
        public E_DataType[] m_DataTypes;
		public bool m_DataTypesIncludeIndex;
		
        /// <summary>
        /// Indexed by row index, so slots that no row claimed stay null.
        /// </summary>
        public TableReader.Line[] m_Lines;
		
	};
	
	//***************************************************************
	//INTERNAL USE ONLY
	private	struct S_LineHolder
	{
		public int m_Index;
		public TableReader.Line m_Line;
		
		public S_LineHolder(int index, TableReader.Line line)
		{
			m_Index = index;
			m_Line = line;
		}
	};
	
	//***************************************************************
	////// IMPLEMENTATION /////
	/////////////////////////
	


	//***************************************************************
	public static TableReader.Table ParseTextInput(string in_Text)
	{
		// Rows indexed 5 and 2 give an array of length 6 with slots 0, 1, 3 and 4 null. When two
		// rows share an index, the later one overwrites the earlier.
		TableReader.Table answer = new TableReader.Table();
		
		int index = 0;
		FindAndParseDefinitionLine(in_Text, ref index, answer);

		
		List<S_LineHolder> lines = new List<S_LineHolder>();
        int countLines = 0;
		
		// Starting at -1 makes a table with no data rows produce an empty array.
		int	maxIndex = -1;
		while (index < in_Text.Length)
		{
			int addIndex;
			TableReader.Line line = ParseLine(in_Text, index, answer, out addIndex); 
			if (addIndex < 0)
			{
				addIndex = countLines;
			}
			if (addIndex > maxIndex)
			{
				maxIndex = addIndex;
			}
			
			S_LineHolder holder = new S_LineHolder(addIndex, line);
			lines.Add(holder);

			MoveToNextLine(in_Text, ref index);
            countLines++;
		}
		
		answer.m_Lines = new TableReader.Line[maxIndex+1];
		for (int i=0 ; i<lines.Count ; i++)
		{
			answer.m_Lines[lines[i].m_Index] = lines[i].m_Line;
		}

		return answer;
	}

	
	//***************************************************************
	//converts read table to instances of user table structure that implements I_TableStructure interface
	//	"tableLine" is an instance of structure to get field-order
	public static object[] ParseTextInput(string in_Text, TableReader.I_TableStructure tableLine)
	{
		//First parse into teble object
		Table srcTable = ParseTextInput(in_Text);
		
		//Create and fill
        TableReader.TableStructureFiller filler = new TableReader.TableStructureFiller(tableLine, srcTable);
        
        // Has the same length as the raw table, so null rows remain null entries.
        object[] answer = new object[srcTable.m_Lines.Length];
        
        for (int i = 0; i < srcTable.m_Lines.Length ; i++)
        {
            if (srcTable.m_Lines[i] != null)
            {
                answer[i] = filler.CreateAndFillTableStructure(i);
            }
        }
		
        return answer;
	}
	
	
	private class TableStructureFiller
	{
		public TableStructureFiller(TableReader.I_TableStructure tableStruct, TableReader.Table table)
		{
			m_Table = table;
			m_StructType = tableStruct.GetType();
			m_FieldInfo = m_StructType.GetFields();
			
			//build relation for fields order and for index (no fields for index)
			string[] order = tableStruct.GetFieldsOrder();
			// Maps each column position to a field index in GetFields order. An order name that
			// matches no field leaves its slot at 0, which is the first field. Fields missing from
			// the order are never set.
			m_OrderToFieldIndex = new int[m_FieldInfo.Length];
			for (int j=0 ; j<m_FieldInfo.Length ; j++)
			{
				FieldInfo fi = m_FieldInfo[j];
				for (int i=0 ; i<order.Length ; i++)
				{
					if (order[i] == fi.Name)
					{
						m_OrderToFieldIndex[i] = j;
						break;
					}
				}
			}
			
			//check field types - for sanity
			int fieldsIndex = 0;
			for (int j=0 ; j < m_FieldInfo.Length ; j++)
			{
				E_DataType dt = E_DataType.E_DT_ERROR;
				switch (m_FieldInfo[j].FieldType.Name)
				{
					case "String":
						dt = E_DataType.E_DT_STRING;
						break;
					
					case "Int32":
						dt = E_DataType.E_DT_INT;
						break;
					
					case "Single":
						dt = E_DataType.E_DT_FLOAT;
						break;
				}
				if (m_Table.m_DataTypes[fieldsIndex] == TableReader.E_DataType.E_DT_INDEX)
				{
					fieldsIndex++;
				}
				
				fieldsIndex++;
				
			}
			

		}
		
		
		
		public TableReader.I_TableStructure CreateAndFillTableStructure(int index)
		{
			TableReader.I_TableStructure answer = Activator.CreateInstance(m_StructType) as TableReader.I_TableStructure;
			int fieldsIndex = 0;
			for (int lineIndex=0 ; lineIndex<m_Table.m_DataTypes.Length ; lineIndex++)
			{
				if (m_Table.m_DataTypes[lineIndex] != TableReader.E_DataType.E_DT_INDEX)
				{
					m_FieldInfo[m_OrderToFieldIndex[fieldsIndex]].SetValue(answer, m_Table.m_Lines[index].m_Members[fieldsIndex]);
					fieldsIndex++;
				}
				
			}

			return answer;
		}
		
		
		
		////////////////////////////////////
		
		private Type	m_StructType;
		private int[]	m_OrderToFieldIndex;
		private FieldInfo[]	m_FieldInfo;
		private TableReader.Table m_Table;
	}
	

	
	//***************************************************************
	private static bool FindAndParseDefinitionLine(string in_Text, ref int index, TableReader.Table table)
	{
		bool success = false;
		//Find header line
		while (index < in_Text.Length)
		{
			if (in_Text[index] == '@')
			{
				success = ParseDefinitionLine(in_Text, index, out table.m_DataTypes, out table.m_DataTypesIncludeIndex);
				MoveToNextLine(in_Text, ref index);
				break;
			}
			MoveToNextLine(in_Text, ref index);
		}
		return success;
	}
	
	//***************************************************************
	private static bool ParseDefinitionLine(string in_Text, int index, out E_DataType[] dataTypes, out bool includesIndex)
	{
		bool success = true;
		const string c_StringTag	= "@string";
		const string c_IntTag		= "@int";
		const string c_FloatTag		= "@float";
		const string c_IndexTag		= "@index";
		
		E_DataType[] tmpDataTypes = new E_DataType[100];
		int dataTypesCount = 0;
		includesIndex = false;

		bool endOfLine;
		
		do
		{
			E_DataType	dataType = E_DataType.E_DT_ERROR;
			
			if (String.Compare(in_Text, index, c_IndexTag, 0, c_IndexTag.Length) == 0)
			{
				dataType = E_DataType.E_DT_INDEX;
				includesIndex = true;
			}
			else if (String.Compare(in_Text, index, c_IntTag, 0, c_IntTag.Length) == 0)
			{
				dataType = E_DataType.E_DT_INT;
			}
			else if (String.Compare(in_Text, index, c_FloatTag, 0, c_FloatTag.Length) == 0)
			{
				dataType = E_DataType.E_DT_FLOAT;
			}
			else if (String.Compare(in_Text, index, c_StringTag, 0, c_StringTag.Length) == 0)
			{
				dataType = E_DataType.E_DT_STRING;
			}
			else
			{
				success = false;
				dataType = E_DataType.E_DT_ERROR;
			}
			
			tmpDataTypes[dataTypesCount++] = dataType;
				
			// Stops if no word was consumed, such as at the end of the text.
			if (!MoveToNextWord(in_Text, ref index, out endOfLine))
				break;
			
		} while (!endOfLine);
		
		//Copy
		dataTypes = new E_DataType[dataTypesCount];
		for (int i=0 ; i<dataTypesCount ; i++)
		{
			dataTypes[i] = tmpDataTypes[i];
		}
		
		
		return success;
	}

	//***************************************************************
	private static TableReader.Line ParseLine(string in_Text, int index, TableReader.Table table, out int indexToAdd)
	{
		int itemIndex = 0;
		int memberIndex = 0;
		int newLineIndex = index;
		MoveToNextLine(in_Text, ref newLineIndex);
		
		TableReader.Line line = new TableReader.Line();
		
		// The index column takes no member slot.
		int	membersCount = table.m_DataTypes.Length - (table.m_DataTypesIncludeIndex ? 1 : 0);
		line.m_Members = new object[membersCount];
		indexToAdd = -1;

		while (itemIndex < table.m_DataTypes.Length)
		{
			int newIndex = index;
			bool endOfLine;
			bool atleastOneMoved = MoveToNextWord(in_Text, ref newIndex, out endOfLine);
			// The substring runs to the end of the skipped whitespace, so it is cut at the first
			// tab or line break. Runs of tabs collapse into one separator, which means an empty
			// cell shifts the following values one column to the left.
			string tmpItem = in_Text.Substring(index, newIndex - index).Split('\t', '\r', '\n')[0];
			
			//copy item to table item
			switch (table.m_DataTypes[itemIndex]) 
			{
				case E_DataType.E_DT_INDEX:
					// Unlike int columns, the index value is kept outside m_Members and only
					// decides the row's slot.
					indexToAdd = int.Parse(tmpItem);
					break;
				case E_DataType.E_DT_INT:
					int intValue = int.Parse(tmpItem);
					line.m_Members[memberIndex] = intValue;
					memberIndex++;
					break;
				case E_DataType.E_DT_FLOAT:
					float floatValue = float.Parse(tmpItem, System.Globalization.CultureInfo.InvariantCulture);
					line.m_Members[memberIndex] = floatValue;
					memberIndex++;
					break;
				case E_DataType.E_DT_STRING:
					line.m_Members[memberIndex] = tmpItem;
					memberIndex++;
					break;
				default:
					break;
			}
			
			itemIndex ++;
			index = newIndex;
			if (endOfLine || index >= in_Text.Length)
				break; // a row with fewer items than the header: the rest stay unset
		}

		return line;
	}
	
	//***************************************************************
	private static bool IsCharEOL(char val)
	{
		return (val=='\n' || val=='\r');
	}
	
	//***************************************************************
	private static bool IsItemsSeparator(char val)
	{
		return (val=='\t');
	}
	
	//***************************************************************
	//Returns false on EOF
	private static bool MoveToNextLine(string in_Text, ref int index)
	{
		//goto EOL
		while (index < in_Text.Length && !IsCharEOL(in_Text[index]))
		{
			index++;
		}
		//skip EOL
		while (index < in_Text.Length && IsCharEOL(in_Text[index]))
		{
			index++;
		}
		return index < in_Text.Length;
	}
	
	//***************************************************************
	//Returns false if nothing was skipped
	private static bool MoveToNextWord(string in_Text, ref int index, out bool endOfLine)
	{
		int prevIndex = index;
		
		while (index < in_Text.Length && !IsItemsSeparator(in_Text[index]) && !IsCharEOL(in_Text[index]))
		{
			index++;
		}
		
		bool atleastOneMove = prevIndex != index;
		
		endOfLine = false;
		while (index < in_Text.Length && char.IsWhiteSpace(in_Text, index))
		{
			if (IsCharEOL(in_Text[index]))
				endOfLine = true;
			index++;
		}
		
		return atleastOneMove;
	}

	
}
