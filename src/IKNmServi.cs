/*
 * COM-visible contract for the non-provider operations a COM client can call. Most array arguments
 * are typed object so they can travel as variants; the implementing class casts them to object[]
 * before forwarding each call to the WCF service.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmServiBD
{
    [Guid("6511AFD0-7DEE-439B-AB2B-67FB5C1CE72C")]
    [ComVisible(true)]
    public interface IKNmServi
    {
        void Set_Appserver(string pStServidor, string pStPuerto);
        // STORED PROCEDURE
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
