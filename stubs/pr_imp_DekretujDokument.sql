-- Stand-in posting procedure, called by StartDekretacja once for each imported document.
insert into DEKRET (IMP_ID_DOKUMENTU, ID_FIRMY, ID_MK_ZRDANYCH, ID_SCHEMATU, ID_TRANSAKCJI, DATA_TRANSAKCJI, ID_LATA_OBROT,
    DATA_OKRESU, DATA_BIEZACA)
values (@imp_id_dokumentu, @id_firmy, @id_mk_zrdanych, @id_schematu, @id_transakcji, @data_transakcji, @id_lata_obrot,
    @data_okresu, @data_biezaca);
