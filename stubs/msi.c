/* Stand-in for Windows Installer's msi.dll (built as libmsi.so, which Mono loads for "msi.dll").
 * No product is installed on this machine, so every lookup answers "unknown product" with an
 * empty value. */
#define ERROR_UNKNOWN_PRODUCT 1605

unsigned int MsiGetProductInfo(const void *product, const void *property, char *value, int *length)
{
    (void)product; (void)property;
    if (value != 0 && length != 0 && *length > 0) {
        value[0] = 0;
        value[1] = 0;
    }
    if (length != 0) {
        *length = 0;
    }
    return ERROR_UNKNOWN_PRODUCT;
}
