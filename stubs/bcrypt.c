/*
 * Stand-in for Windows CNG's bcrypt.dll, built as libbcrypt.so so that Mono finds it for
 * DllImport("bcrypt.dll"). Only the seven calls NativeCrypto makes, with their CNG meanings:
 * AES in GCM chaining mode, nonce and tag passed in BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO.
 * The cipher work is OpenSSL's (EVP AES-GCM). Strings arrive as UTF-16.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#define STATUS_SUCCESS            0
#define STATUS_INVALID_PARAMETER  ((int32_t)0xC000000D)
#define STATUS_BUFFER_TOO_SMALL   ((int32_t)0xC0000023)
#define STATUS_NOT_SUPPORTED      ((int32_t)0xC00000BB)
#define STATUS_NOT_FOUND          ((int32_t)0xC0000225)
#define STATUS_AUTH_TAG_MISMATCH  ((int32_t)0xC000A002)

typedef struct
{
    uint32_t cbSize;
    uint32_t dwInfoVersion;
    unsigned char *pbNonce;
    uint32_t cbNonce;
    unsigned char *pbAuthData;
    uint32_t cbAuthData;
    unsigned char *pbTag;
    uint32_t cbTag;
    unsigned char *pbMacContext;
    uint32_t cbMacContext;
    uint32_t cbAAD;
    uint64_t cbData;
    uint32_t dwFlags;
} BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO;

typedef struct
{
    int gcm;
} algorithm;

typedef struct
{
    int gcm;
    int length;
    unsigned char secret[32];
} key;

/* Compares a UTF-16 string of count units (or up to its terminator when count < 0) with ASCII. */
static int utf16_equals(const uint16_t *s, int count, const char *ascii)
{
    int i = 0;
    if (s == NULL) return 0;
    for (; ascii[i] != 0; i++)
    {
        if ((count >= 0 && i >= count) || s[i] != (uint16_t)ascii[i]) return 0;
    }
    return count >= 0 ? (i == count || s[i] == 0) : s[i] == 0;
}

int32_t BCryptOpenAlgorithmProvider(algorithm **phAlgorithm, const uint16_t *pszAlgId, const uint16_t *pszImplementation, uint32_t dwFlags)
{
    if (phAlgorithm == NULL) return STATUS_INVALID_PARAMETER;
    if (!utf16_equals(pszAlgId, -1, "AES")) return STATUS_NOT_FOUND;
    *phAlgorithm = calloc(1, sizeof(algorithm));
    return STATUS_SUCCESS;
}

int32_t BCryptSetProperty(algorithm *hObject, const uint16_t *pszProperty, const unsigned char *pbInput, uint32_t cbInput, uint32_t dwFlags)
{
    if (hObject == NULL || pbInput == NULL) return STATUS_INVALID_PARAMETER;
    if (!utf16_equals(pszProperty, -1, "ChainingMode")) return STATUS_NOT_SUPPORTED;
    if (!utf16_equals((const uint16_t *)pbInput, cbInput / 2, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
    hObject->gcm = 1;
    return STATUS_SUCCESS;
}

int32_t BCryptGenerateSymmetricKey(algorithm *hAlgorithm, key **phKey, unsigned char *pbKeyObject, uint32_t cbKeyObject, const unsigned char *pbSecret, uint32_t cbSecret, uint32_t dwFlags)
{
    if (hAlgorithm == NULL || phKey == NULL || pbSecret == NULL) return STATUS_INVALID_PARAMETER;
    if (cbSecret != 16 && cbSecret != 24 && cbSecret != 32) return STATUS_INVALID_PARAMETER;
    key *k = calloc(1, sizeof(key));
    k->gcm = hAlgorithm->gcm;
    k->length = (int)cbSecret;
    memcpy(k->secret, pbSecret, cbSecret);
    *phKey = k;
    return STATUS_SUCCESS;
}

static const EVP_CIPHER *gcm_cipher(const key *k)
{
    return k->length == 16 ? EVP_aes_128_gcm() : (k->length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm());
}

/* One GCM pass; encrypting writes the tag into the info struct, decrypting checks it. */
static int32_t gcm_crypt(int encrypt, key *k, const unsigned char *in, uint32_t cbIn, BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO *info, unsigned char *out, uint32_t cbOut, uint32_t *pcbResult)
{
    if (k == NULL || info == NULL || pcbResult == NULL || info->pbNonce == NULL || info->pbTag == NULL) return STATUS_INVALID_PARAMETER;
    if (!k->gcm) return STATUS_NOT_SUPPORTED;
    if (cbOut < cbIn) return STATUS_BUFFER_TOO_SMALL;

    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int len = 0, ok = 1;
    ok = ok && EVP_CipherInit_ex(ctx, gcm_cipher(k), NULL, NULL, NULL, encrypt);
    ok = ok && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)info->cbNonce, NULL);
    ok = ok && EVP_CipherInit_ex(ctx, NULL, NULL, k->secret, info->pbNonce, encrypt);
    if (ok && info->pbAuthData != NULL && info->cbAuthData > 0)
        ok = EVP_CipherUpdate(ctx, NULL, &len, info->pbAuthData, (int)info->cbAuthData);
    if (ok && cbIn > 0)
        ok = EVP_CipherUpdate(ctx, out, &len, in, (int)cbIn);
    if (ok && !encrypt)
        ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)info->cbTag, info->pbTag);
    int finalOk = ok && EVP_CipherFinal_ex(ctx, out + cbIn, &len);
    if (finalOk && encrypt)
        finalOk = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, (int)info->cbTag, info->pbTag);
    EVP_CIPHER_CTX_free(ctx);

    if (!ok) return STATUS_INVALID_PARAMETER;
    if (!finalOk)
    {
        return encrypt ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
    }
    *pcbResult = cbIn;
    return STATUS_SUCCESS;
}

int32_t BCryptEncrypt(key *hKey, const unsigned char *pbInput, uint32_t cbInput, BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO *pPaddingInfo, unsigned char *pbIV, uint32_t cbIV, unsigned char *pbOutput, uint32_t cbOutput, uint32_t *pcbResult, uint32_t dwFlags)
{
    return gcm_crypt(1, hKey, pbInput, cbInput, pPaddingInfo, pbOutput, cbOutput, pcbResult);
}

int32_t BCryptDecrypt(key *hKey, const unsigned char *pbInput, uint32_t cbInput, BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO *pPaddingInfo, unsigned char *pbIV, uint32_t cbIV, unsigned char *pbOutput, uint32_t cbOutput, uint32_t *pcbResult, uint32_t dwFlags)
{
    return gcm_crypt(0, hKey, pbInput, cbInput, pPaddingInfo, pbOutput, cbOutput, pcbResult);
}

int32_t BCryptDestroyKey(key *hKey)
{
    if (hKey == NULL) return STATUS_INVALID_PARAMETER;
    free(hKey);
    return STATUS_SUCCESS;
}

int32_t BCryptCloseAlgorithmProvider(algorithm *hAlgorithm, uint32_t dwFlags)
{
    if (hAlgorithm == NULL) return STATUS_INVALID_PARAMETER;
    free(hAlgorithm);
    return STATUS_SUCCESS;
}
