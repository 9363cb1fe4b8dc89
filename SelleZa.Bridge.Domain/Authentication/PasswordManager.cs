using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelleZa.Bridge.Domain.Authentication
{
    /// <summary>
    /// Менеджер для работы с паролями.
    /// </summary>
    /// <remarks>
    /// Может использоваться как для управления паролями, так и просто как хеш-генератор.
    /// </remarks>
    /// <example> 
    /// new PasswordManager().HashPassword("theplainpassword", id.ToString());
    /// </example>
    /// <see cref="https://github.com/aspnet/Identity/blob/dev/src/Microsoft.AspNetCore.Identity/PasswordHasher.cs"/>
    public class PasswordManager
    {
        /// <summary>
        /// Хеширование пароля с добавлением соли, то есть строкового значения, 
        /// которое является производным от уникального идентификатора пользователя.
        /// </summary>
        /// <param name="password">Введённый пароль.</param>
        /// <param name="salt">Соль - строка, вводимая при первом использовании системы и используемая в дальнейшем без изменения.</param>
        /// <returns></returns>
        public string HashPassword(string password, string salt)
        {
            // The salt string gets a fixed suffix and is UTF-8 encoded. No iteration count is
            // given, so the library default applies. The same password and salt always give the
            // same result.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt + "SALT_SUFFIX_PLACEHOLDER")))
            {
                // One derived byte Base64-encodes to four characters, ending in "==".
                return Convert.ToBase64String(pbkdf2.GetBytes(1));
            }

        }

        /// <summary>
        /// Verify "plain" password strings and hashed password strings created by this class.
        /// </summary>
        /// <param name="hashedPassword"></param>
        /// <param name="password"></param>
        /// <remarks>https://github.com/aspnet/Identity</remarks>
        public bool VerifyHashedPassword(string hashedPassword, string password)
        {
            // A missing stored hash counts as a failed check, not an error.
            if (hashedPassword == null)
            {
                return false;
            }

            // A null candidate password is a caller error and throws instead.
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // Input that is not valid Base64 throws FormatException here rather than returning
            // false.
            var decodedHashedPassword = Convert.FromBase64String(hashedPassword);

            // Wrong length or version header.
            if (decodedHashedPassword.Length != (1 + 16 + 32) || decodedHashedPassword[0] != 0x00)
            {
                return false;
            }

            // Expected layout is 49 bytes: version byte 0x00, a 16-byte salt at offset 1, then a
            // 32-byte subkey at offset 17.
            var salt = new byte[16];
            Buffer.BlockCopy(decodedHashedPassword, 1, salt, 0, 16);
            var storedSubkey = new byte[32];
            Buffer.BlockCopy(decodedHashedPassword, 17, storedSubkey, 0, 32);

            byte[] generatedSubkey;
            // Iteration count and subkey length must match those that produced the stored value,
            // or the comparison fails.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                generatedSubkey = pbkdf2.GetBytes(32);
            }
            return ByteArraysEqual(storedSubkey, generatedSubkey);
        }


        /// <summary>
        /// Compares two byte arrays for equality in a length-constant time. This comparison method is used so that password hashes cannot be extracted from
        /// on-line systems using a timing attack and then attacked off line.
        /// Метод сравнения двух массивов байтов для равенства в течение постоянного времени. 
        /// Этот метод сравнения используется для того, чтобы хеши паролей не могли быть извлечены 
        /// <a href="https://ru.wikipedia.org/wiki/%D0%90%D1%82%D0%B0%D0%BA%D0%B0_%D0%BF%D0%BE_%D1%81%D1%82%D0%BE%D1%80%D0%BE%D0%BD%D0%BD%D0%B8%D0%BC_%D0%BA%D0%B0%D0%BD%D0%B0%D0%BB%D0%B0%D0%BC">из онлайн-систем с использованием атаки на основе времени</a> и атаковаться в автономном режиме.
        /// <a href="https://ru.wikipedia.org/wiki/%D0%90%D1%82%D0%B0%D0%BA%D0%B0_%D0%BF%D0%BE_%D1%81%D1%82%D0%BE%D1%80%D0%BE%D0%BD%D0%BD%D0%B8%D0%BC_%D0%BA%D0%B0%D0%BD%D0%B0%D0%BB%D0%B0%D0%BC">Атака по сторонним каналам</a>
        /// </summary> 
        /// <param name="firstHash">The first byte array.</param>
        /// <param name="secondHash">The second byte array.</param>
        /// <returns>True if both byte arrays are equal; false otherwise.</returns>
        /// <remarks>https://github.com/aspnet/Identity </remarks>
        private static bool ByteArraysEqual(byte[] firstHash, byte[] secondHash)
        {
            // The length difference is folded into the XOR, so different lengths give false. The
            // loop never exits early.
            int minHashLength = firstHash.Length <= secondHash.Length ? firstHash.Length : secondHash.Length;  
            //Ксор/битовое “исключающее или“/операция XOR (a ^ b) возвращает 1, только если оба бита различны и 0 если равны
            var xor = firstHash.Length ^ secondHash.Length;
            for (int i = 0; i < minHashLength; i++)
                xor |= firstHash[i] ^ secondHash[i];
            return 0 == xor;
        }
    }
}
