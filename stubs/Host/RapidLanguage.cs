// Stand-in for the host program's RAPID language rules (RobotStudio.Services.Rapid.Language).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidLanguageUtils
    {
        static readonly HashSet<string> ReservedWords = new HashSet<string>(
            ("ALIAS AND BACKWARD CASE CONNECT CONST DEFAULT DIV DO ELSE ELSEIF ENDFOR ENDFUNC ENDIF ENDMODULE ENDPROC ENDRECORD ENDTEST ENDTRAP ENDWHILE "
            + "ERROR EXIT FALSE FOR FROM FUNC GOTO IF INOUT LOCAL MOD MODULE NOSTEPIN NOT NOVIEW OR PERS PROC RAISE READONLY RECORD RETRY RETURN STEP "
            + "SYSMODULE TASK TEST THEN TO TRAP TRUE TRYNEXT UNDO VAR VIEWONLY WHILE WITH XOR").Split(' '), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True for a RAPID identifier: a letter, then letters, digits or '_', at most 32
        /// characters, and not a reserved word.
        /// </summary>
        public static bool IsValidRapidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 32 && IsLetter(name[0]) && name.All(IsValidRapidCharacter) && !ReservedWords.Contains(name);
        }

        /// <summary>
        /// True for a letter, a digit or '_'.
        /// </summary>
        public static bool IsValidRapidCharacter(char character)
        {
            return IsLetter(character) || (character >= '0' && character <= '9') || character == '_';
        }

        static bool IsLetter(char character)
        {
            return (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z');
        }
    }
}
