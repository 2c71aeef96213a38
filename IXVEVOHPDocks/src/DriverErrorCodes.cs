/*
 * Turns a numeric status code into a readable error name by looking it up in one static table of a
 * hundred uint-to-string entries. The static constructor fills the table once, and callers then
 * read the public field directly with the indexer or TryGetValue. Every name is followed by
 * trailing spaces, so `string.Trim` is needed to get the bare name, and comparing an untrimmed
 * value with == against the bare name gives false. Codes are stored as uint, so a caller holding
 * an int needs a cast. Under the default unchecked conversion, -1 becomes 0xFFFFFFFF, which has no
 * entry.
 */
using System.Collections.Generic;

namespace IXVEVO.HPDocks
{   
    /// <summary>
    /// Maps a driver status code to its error name.
    /// </summary>
    class DriverErrorCodes
    {
        
        /// <summary>
        /// One table shared by every caller, filled by the static constructor before its first use.
        /// For a code that has no entry, the indexer throws KeyNotFoundException, while
        /// TryGetValue returns false.
        /// </summary>
        public static Dictionary<uint, string> ErrorCodes = new Dictionary<uint, string>();

        /// <summary>
        /// The runtime runs this static constructor once, before the table is first read, so
        /// Dictionary.Add never meets a key that is already present.
        /// </summary>
        static DriverErrorCodes()
        {
            // BEGIN: FIRMWARE UPDATE TRANSPORT RELATED ERROR CODES

            ErrorCodes.Add(0x00000000, "ERROR_STATUS_SUCCESS                                                              ");
            // Keys 0x00 to 0x09 run without gaps. After that, each run of ten keys uses only the
            // low hex digits 0 to 9. So 0x09 is followed by 0x10, not 0x0A.
            ErrorCodes.Add(0x00000001, "ERROR_STATUS_WAIT_FOR_RESPONSE_TRANSACTION_ABORTED                                ");
            ErrorCodes.Add(0x00000002, "ERROR_STATUS_WAIT_FOR_RESPONSE_INVALID_DEVICE_STATE                               ");
            ErrorCodes.Add(0x00000003, "ERROR_STATUS_WAIT_FOR_RESPONSE_TRANSACTION_FAILED                                 ");
            ErrorCodes.Add(0x00000004, "ERROR_STATUS_WAIT_FOR_RESPONSE_TRANSPORT_WAIT_TIMEOUT                             ");
            ErrorCodes.Add(0x00000005, "ERROR_STATUS_PAYLOAD_RESPONSE_PROCESS_NO_MORE_BUFFER_FOR_PROCESSING               ");
            ErrorCodes.Add(0x00000006, "ERROR_STATUS_PAYLOAD_MEMORY_CORRUPTED                                             ");
            ErrorCodes.Add(0x00000007, "ERROR_STATUS_PAYLOAD_MEMORY_COPY_FAILS                                            ");
            ErrorCodes.Add(0x00000008, "ERROR_STATUS_PAYLOAD_RESPONSE_PROCESS_DEVICE_PROTOCOL_ERROR                       ");
            ErrorCodes.Add(0x00000009, "ERROR_STATUS_PAYLOAD_BUFFER_FILL_INSUFFICIENT_RESOURCES                           ");
            // No entry exists for 0x0A through 0x0F. A lookup of decimal 10 (0x0A) makes the
            // indexer throw KeyNotFoundException. Decimal 16 is 0x10 and resolves to this name.
            ErrorCodes.Add(0x00000010, "ERROR_STATUS_PAYLOAD_BUFFER_SIZE_LESS_THAN_REQUIRED                               ");
            ErrorCodes.Add(0x00000011, "ERROR_STATUS_COMPONENT_FW_UPDATE_INIT_INVALID_CALLBACK                            ");
            ErrorCodes.Add(0x00000012, "ERROR_STATUS_COMPONENT_FW_UPDATE_INIT_INSTANCE_IDENTIFIER_OUT_OF_BOUND            ");
            ErrorCodes.Add(0x00000013, "ERROR_STATUS_COMPONENT_FW_UPDATE_WDFDEVICEOPENREGISTRYKEY_FAILED                  ");
            // Keys 0x11 to 0x21 all carry the COMPONENT_FW_UPDATE prefix. A code that belongs with
            // them but is added elsewhere still looks up fine, because Dictionary lookup does not
            // depend on the order of the Add calls.
            ErrorCodes.Add(0x00000014, "ERROR_STATUS_COMPONENT_FW_UPDATE_WDF_COLLECTION_CREATION_FAILED                   ");
            ErrorCodes.Add(0x00000015, "ERROR_STATUS_COMPONENT_FW_UPDATE_GET_PAYLOAD_INFORMATION_FAILED                   ");
            ErrorCodes.Add(0x00000016, "ERROR_STATUS_COMPONENT_FW_UPDATE_GET_OFFER_INFORMATION_FAILED                     ");
            ErrorCodes.Add(0x00000017, "ERROR_STATUS_COMPONENT_FW_UPDATE_OFFER_FWSIZE_IS_ZERO                             ");
            ErrorCodes.Add(0x00000018, "ERROR_STATUS_COMPONENT_FW_UPDATE_OFFER_FWSIZE_IS_NULL                             ");
            ErrorCodes.Add(0x00000019, "ERROR_STATUS_COMPONENT_FW_UPDATE_MEMORY_CREATION_FAILED                           ");
            // The jump from 0x19 to this 0x20 repeats the same pattern. Values such as 0x1A or
            // 0x1F are absent, and TryGetValue returns false for them.
            ErrorCodes.Add(0x00000020, "ERROR_STATUS_COMPONENT_FW_UPDATE_PREALLOCATED_MEMORY_CREATION_FAILED              ");
            ErrorCodes.Add(0x00000021, "ERROR_STATUS_COMPONENT_FW_UPDATE_ADD_MEMORY_TO_COLLECTION_FAILED                  ");
            ErrorCodes.Add(0x00000022, "ERROR_STATUS_REGISTRY_COMP_VAL_NAMEGET_INSUFFICIENT_BUFFER                        ");
            ErrorCodes.Add(0x00000023, "ERROR_STATUS_REGISTRY_COMP_VAL_NAMEGET_INVALID_STRING_LENGTH                      ");
            ErrorCodes.Add(0x00000024, "ERROR_STATUS_REGISTRY_COMP_VAL_NAMEGET_FAILS                                      ");
            ErrorCodes.Add(0x00000025, "ERROR_STATUS_REGISTRY_REMOVE_VAL_FAILS                                            ");
            // Keys 0x22 to 0x27 carry the REGISTRY prefix. Each name is a separate value, so
            // looking up a name to get its code means searching the values, since the dictionary
            // is keyed only by code.
            ErrorCodes.Add(0x00000026, "ERROR_STATUS_REGISTRY_ASSIGN_COMP_FAILS                                           ");
            ErrorCodes.Add(0x00000027, "ERROR_STATUS_REGISTRY_QUERY_COMP_VAL_NAMEGET_FAILS                                ");
            ErrorCodes.Add(0x00000028, "ERROR_STATUS_OFFER_COMMAND_SEND_MEMORY_CREATE_FAILS                               ");
            ErrorCodes.Add(0x00000029, "ERROR_STATUS_TRANSPORT_OFFER_COMMAND_SEND_FAILS                                   ");
            // 0x29 is followed by 0x30, so 0x2A through 0x2F have no names. The same holds for
            // every later run up to 0x98.
            ErrorCodes.Add(0x00000030, "ERROR_STATUS_OFFER_COMMAND_UNKNOWN_RESPONSE                                       ");
            ErrorCodes.Add(0x00000031, "ERROR_STATUS_SEND_OFFER_INFO_MEMORY_CREATE_FAILED                                 ");
            ErrorCodes.Add(0x00000032, "ERROR_STATUS_OFFER_RESPONSE_ABANDONED                                             ");
            ErrorCodes.Add(0x00000033, "ERROR_STATUS_COMPONENT_FW_UPDATE_OFFER_REJECT                                     ");
            // Keys 0x34 to 0x39 carry RESUME-related names. 0x37 uses RESUME_ON_CONNECT, while
            // 0x34 to 0x36 use RESUME_ON_RECONNECT, so these are distinct strings under distinct
            // keys.
            ErrorCodes.Add(0x00000034, "ERROR_STATUS_RESUME_ON_RECONNECT_NOT_SUPPORTED                                    ");
            ErrorCodes.Add(0x00000035, "ERROR_STATUS_RESUME_ON_RECONNECT_REGISTRY_ASSIGN_FAILED                           ");
            ErrorCodes.Add(0x00000036, "ERROR_STATUS_RESUME_ON_RECONNECT_REGISTRY_QUERY_FAILED                            ");
            ErrorCodes.Add(0x00000037, "ERROR_STATUS_RESUME_ON_CONNECT_REGISTRY_ASSIGN_FAILED                             ");
            ErrorCodes.Add(0x00000038, "ERROR_STATUS_RESUME_SEQ_NUM_REGISTRY_QUERY_FAILED                                 ");
            ErrorCodes.Add(0x00000039, "ERROR_STATUS_RESUME_PAYLOAD_ADDRESS_REGISTRY_QUERY_FAILED                         ");
            // If a new Add call repeats a key already present, Dictionary.Add throws
            // ArgumentException inside the static constructor. The runtime then raises
            // TypeInitializationException on that first access and on every later access to the
            // class, so no code can be looked up at all.
            ErrorCodes.Add(0x00000040, "ERROR_STATUS_PAYLOAD_SIZE_BEYOND_LIMITS                                           ");
            ErrorCodes.Add(0x00000041, "ERROR_STATUS_PAYLOAD_BUFFER_FILL_FAILS                                            ");
            ErrorCodes.Add(0x00000042, "ERROR_STATUS_UPDATE_INTERRUPTED_FROM_FAILURE                                      ");
            ErrorCodes.Add(0x00000043, "ERROR_STATUS_PAYLOAD_RESPONSE_PROCESS_FAILS                                       ");
            ErrorCodes.Add(0x00000044, "ERROR_STATUS_RESUME_PAYLOAD_BUFFER_REGISTRY_ASSIGN_FAILS                          ");
            ErrorCodes.Add(0x00000045, "ERROR_STATUS_RESUME_SEQ_NUM_REGISTRY_ASSIGN_FAILED                                ");
            ErrorCodes.Add(0x00000046, "ERROR_STATUS_FW_VERSION_GET_FAILED                                                ");
            ErrorCodes.Add(0x00000047, "ERROR_STATUS_OFFER_VERSION_REGISTRY_ASSIGN_FAILED                                 ");
            ErrorCodes.Add(0x00000048, "ERROR_STATUS_OFFER_VERSION_QUERY_FAILED                                           ");
            ErrorCodes.Add(0x00000049, "ERROR_STATUS_OFFER_WRONG_DATA_SIZE                                                ");
            // The table does not set success apart from failure. Key 0x00 resolves to a name just
            // like 0x50 does, so telling success from failure has to happen outside this table.
            ErrorCodes.Add(0x00000050, "ERROR_STATUS_ENUMERATE_ALL_OFFERS_INSUFFICIENT_BUFFER                             ");
            ErrorCodes.Add(0x00000051, "ERROR_STATUS_ENUMERATE_ALL_OFFERS_FAILED                                          ");
            ErrorCodes.Add(0x00000052, "ERROR_STATUS_OFFER_LIST_SEND_REGISTRY_ASSIGN_FAILED                               ");
            ErrorCodes.Add(0x00000053, "ERROR_STATUS_OFFER_SEND_FAILED                                                    ");
            ErrorCodes.Add(0x00000054, "ERROR_STATUS_OFFER_LIST_SEND_REGISTRY_ASSIGN_COMP_FAILED                          ");
            ErrorCodes.Add(0x00000055, "ERROR_STATUS_OFFER_LIST_SEND_UPDATE_REJECTED                                      ");
            ErrorCodes.Add(0x00000056, "ERROR_STATUS_OFFER_LIST_SEND_BUSY_PROCESSING_UPDATE                               ");
            ErrorCodes.Add(0x00000057, "ERROR_STATUS_OFFER_LIST_SEND_OFFER_INFO_FAILED                                    ");
            ErrorCodes.Add(0x00000058, "ERROR_STATUS_OFFER_LIST_SEND_UNEXPECTED_OFFER_RESPONSE                            ");
            // Keys 0x59 to 0x68 carry the OFFER_PAYLOAD_PAIR_SEND prefix. The run crosses from
            // 0x59 straight to 0x60, with no entries for 0x5A to 0x5F.
            ErrorCodes.Add(0x00000059, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_OFFER_INFO_FAILS                         ");
            ErrorCodes.Add(0x00000060, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_FW_UPDATE_STOPPED                        ");
            ErrorCodes.Add(0x00000061, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_SEND_OR_RECV_ONE_FAILED                  ");
            ErrorCodes.Add(0x00000062, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_REGISTRY_ASSIGN_FAILED                   ");
            ErrorCodes.Add(0x00000063, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_SEND_PAYLOAD_FAILED                      ");
            ErrorCodes.Add(0x00000064, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_REGISTRY_ASSIGN_FAILED_PENDING_RESET     ");
            ErrorCodes.Add(0x00000065, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_OFFER_ACCEPTED_PAYLOAD_REJECTED          ");
            ErrorCodes.Add(0x00000066, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_ALL_STOP_REQUEST_FROM_CLIENT_RECEIVED        ");
            ErrorCodes.Add(0x00000067, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_END_OF_OFFER_LIST_NOT_RECEIVED               ");
            ErrorCodes.Add(0x00000068, "ERROR_STATUS_OFFER_PAYLOAD_PAIR_SEND_FAILED_TO_UPDATE_ERROR_STATUS                ");
            ErrorCodes.Add(0x00000069, "ERROR_STATUS_FW_UPDATE_PRE_PROTOCOL_START_FAILED                                  ");
            // Keys 0x70 to 0x77 carry the FW_UPDATE_WORK prefix. Looking up 0x73 returns a SKIP
            // name rather than a FAILED one, because this table holds both outcomes under one key
            // space.
            ErrorCodes.Add(0x00000070, "ERROR_STATUS_FW_UPDATE_WORK_SKIP_NO_FW_AVAILABLE                                  ");
            ErrorCodes.Add(0x00000071, "ERROR_STATUS_FW_UPDATE_WORK_GET_FW_VERSION_FAILED                                 ");
            ErrorCodes.Add(0x00000072, "ERROR_STATUS_FW_UPDATE_WORK_STOP_REQUEST_FROM_CLIENT_RECEIVED                     ");
            ErrorCodes.Add(0x00000073, "ERROR_STATUS_FW_UPDATE_WORK_SKIP_FW_UPTODATE                                      ");
            ErrorCodes.Add(0x00000074, "ERROR_STATUS_FW_UPDATE_WORK_SEND_OFFER_INFO_FAILED                                ");
            ErrorCodes.Add(0x00000075, "ERROR_STATUS_FW_UPDATE_WORK_STOP_REQUEST_FROM_CLIENT_PENDING                      ");
            ErrorCodes.Add(0x00000076, "ERROR_STATUS_FW_UPDATE_WORK_OFFER_PAYLOAD_SEND_OR_RECV_FAILED                     ");
            ErrorCodes.Add(0x00000077, "ERROR_STATUS_FW_UPDATE_WORK_OFFER_VERSION_REG_UPDATE_FAILED                       ");
            // Keys 0x78 to 0x87 carry the TRANSPORT prefix. Lookups for 0x7A to 0x7F fail just
            // like the other hex-letter gaps do.
            ErrorCodes.Add(0x00000078, "ERROR_STATUS_TRANSPORT_BIND_FAILED                                                ");
            ErrorCodes.Add(0x00000079, "ERROR_STATUS_TRANSPORT_PAYLOAD_SIZE_INSUFFICIENT                                  ");
            ErrorCodes.Add(0x00000080, "ERROR_STATUS_TRANSPORT_PAYLOAD_FW_VERSION_SIZE_INSUFFICIENT                       ");
            ErrorCodes.Add(0x00000081, "ERROR_STATUS_TRANSPORT_PAYLOAD_SIZE_OVERFLOW                                      ");
            ErrorCodes.Add(0x00000082, "ERROR_STATUS_TRANSPORT_PAYLOAD_FILL_ALIGNMENT_INVALID                             ");
            ErrorCodes.Add(0x00000083, "ERROR_STATUS_TRANSPORT_PAYLOAD_SEND_COMMAND_FAILS                                 ");
            ErrorCodes.Add(0x00000084, "ERROR_STATUS_TRANSPORT_OFFER_SIZE_INSUFFICIENT                                    ");
            ErrorCodes.Add(0x00000085, "ERROR_STATUS_TRANSPORT_OFFER_SIZE_OVERFLOW                                        ");
            ErrorCodes.Add(0x00000086, "ERROR_STATUS_TRANSPORT_PROTOCOL_START_FAILED                                      ");
            ErrorCodes.Add(0x00000087, "ERROR_STATUS_TRANSPORT_PROTOCOL_STOP_FAILED                                       ");
            ErrorCodes.Add(0x00000088, "ERROR_STATUS_BIND_DMF_BUFFER_QUEUE_CREATE_FAILED                                  ");
            // A hundred entries exist in total: nine full runs of ten from 0x00 to 0x89, nine more
            // from 0x90 to 0x98, and the single 0xFF entry.
            ErrorCodes.Add(0x00000089, "ERROR_STATUS_OPEN_UPDATE_INITIALIZATION_FAILED                                    ");
            ErrorCodes.Add(0x00000090, "ERROR_STATUS_CREATE_DMF_MODULE_CREATION_FAILED                                    ");
            ErrorCodes.Add(0x00000091, "ERROR_STATUS_CREATE_ADD_INTERFACE_TO_PROTOCOL_FAILED                              ");
            ErrorCodes.Add(0x00000092, "ERROR_STATUS_START_DMF_THREAD_START_FAILED                                        ");
            // Several threads may read the Dictionary at once only while no thread writes to it.
            // The static constructor finishes every Add before any reader can see the field, so
            // writes from here do not overlap reads.
            ErrorCodes.Add(0x00000093, "ERROR_STATUS_REG_ENUM_VALUE_FAILED                                                ");
            ErrorCodes.Add(0x00000094, "ERROR_STATUS_OFFER_VERSION_REG_QUERY_INFO_KEY_FAILED                              ");
            ErrorCodes.Add(0x00000095, "ERROR_STATUS_OFFER_VERSION_INVALID_STRING_LENGTH                                  ");
            ErrorCodes.Add(0x00000096, "ERROR_STATUS_OFFER_VERSION_INVALID_PARAMETER                                      ");
            // 0x98 is the last key of the final run, so 0x99 has no entry even though its low
            // digit is 9.
            ErrorCodes.Add(0x00000097, "ERROR_STATUS_COMPONENT_FW_UPDATE_DELETE_COLLECTION_FAILED                         ");
            ErrorCodes.Add(0x00000098, "ERROR_STATUS_COMPONENT_FW_UPDATE_ADD_COLLECTION_FAILED                            ");
            // 0xFF is the largest key. Codes from 0x99 through 0xFE, and any value above 0xFF such
            // as 0x100, have no entry, so TryGetValue returns false and the indexer throws.
            ErrorCodes.Add(0x000000FF, "ERROR_STATUS_UPDATE_FAILED                                                        ");
        }
        // END: FIRMWARE UPDATE TRANSPORT RELATED ERROR CODES
    }
}
