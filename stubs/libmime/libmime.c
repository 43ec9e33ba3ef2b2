/*
 * Stand-in for libmime.dll, the outside native library that the mail client loads when it lies
 * beside the executable (Base.LIBMIME_FILENAME). It holds only the two functions that Wrappers
 * declares. It decodes the passwords of the old account file (accountdata.cfg): each is the hex
 * of the password encrypted with Blowfish (ECB, zero-padded to whole blocks) under this
 * stand-in's own key, and OpenSSL's libcrypto decrypts it.
 */
#include <openssl/blowfish.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char KEY[] = "libmime-stand-in";
static BF_KEY schedule;
static int initialised = 0;

void Initialise(void)
{
	BF_set_key(&schedule, (int)strlen(KEY), (const unsigned char *)KEY);
	initialised = 1;
}

/* Returns the password in memory from malloc, which the caller's marshaller frees. */
char *DecodePasswordString(const char *encoded)
{
	size_t length = strlen(encoded) / 2 / BF_BLOCK * BF_BLOCK;
	unsigned char *bytes = calloc(length + 1, 1);
	size_t i;

	if (!initialised)
		Initialise();
	for (i = 0; i < length; i++)
		sscanf(encoded + 2 * i, "%2hhx", &bytes[i]);
	for (i = 0; i < length; i += BF_BLOCK)
		BF_ecb_encrypt(bytes + i, bytes + i, &schedule, BF_DECRYPT);
	return (char *)bytes;
}
